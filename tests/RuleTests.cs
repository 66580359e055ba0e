/*
 * Tests the rules the jobs depend on: manifest parsing, fallback to the built-in files, hash
 * checks, path containment, keeping a player's Orion settings, and rollback of a damaged skin.
 * Every test has its own temporary folder and a running Bucket. The program therefore reads its
 * lists from that server unless a test deletes or rewrites them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BravaTor;
using Xunit;

namespace BravaTor.Tests
{
    // The rules that the jobs rest on, against a stand-in server whose files a test changes.
    public sealed class RuleTests : IDisposable
    {
        readonly string dir = Bucket.NewFolder();
        readonly Bucket bucket = new Bucket();

        public void Dispose()
        {
            bucket.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        [Theory]
        [InlineData("9.9.9", "9.9.9")]     // higher: the window tells of it
        [InlineData("1.0.0.0", null)]      // the program's own version
        [InlineData("nine", null)]         // malformed
        public void ManifestNamesANewerUpdaterAndSkipsMalformedLines(string advertised, string newer)
        {
            // Lines are tab-separated: name, size, hash and an optional description. "#updater"
            // names a version, and other "#" lines are comments. The line with too few fields, the
            // one with a non-numeric size and the blank line are all dropped, leaving map0.mul and
            // gump.def. A missing description becomes "", and the download name gets ".gz".
            bucket.PutText("manifest.txt", "#updater " + advertised + "\n# a comment\nmap0.mul\t12\tABCD\tMap\n"
                                           + "short\tline\nsize.mul\ttwelve\tABCD\n\ngump.def\t3\tEF\n");
            var files = ClientFiles.Build();
            Assert.Equal(newer, ClientFiles.NewerUpdater);
            Assert.Equal(new[] { "map0.mul", "gump.def" }, files.Select(f => f.Name));
            Assert.Equal("map0.mul.gz", files[0].DownloadName);
            Assert.Equal("", files[1].Description);
        }

        [Fact]
        public void WithoutAServerListThePatchFilesComeFromTheProgram()
        {
            // Deleting the served manifest makes Build fall back to the built-in list.
            File.Delete(Path.Combine(bucket.Dir, "manifest.txt"));
            var files = ClientFiles.Build();
            Assert.Equal("built-in", ClientFiles.Source);
            foreach (var f in files) ClientFiles.Check(dir, f);
            // Only patch files are applied. Each must end up with exactly the hash listed for it.
            Updater.Apply(dir, Updater.Work(files).Where(f => f.Kind == FileKind.Patch).ToList(), null);

            foreach (var f in files.Where(f => f.Kind == FileKind.Patch))
                using (var s = File.OpenRead(Path.Combine(dir, f.Name)))
                    Assert.Equal(f.Sha256, ClientFiles.Hash(s));
        }

        [Fact]
        public void ADownloadThatDoesNotMatchLeavesTheFileAsItWas()
        {
            File.WriteAllText(Path.Combine(dir, "map0.mul"), "old map");
            var map = ClientFiles.Build().Single(f => f.Name == "map0.mul");
            // A listed hash that the downloaded bytes cannot match.
            map.Sha256 = new string('0', 64);

            // Apply must throw, keep the old file, and leave nothing else behind in the folder,
            // such as partial downloads or a backup.
            Assert.Throws<InvalidDataException>(() => Updater.Apply(dir, new[] { map }.ToList(), null));
            Assert.Equal("old map", File.ReadAllText(Path.Combine(dir, "map0.mul")));
            Assert.Equal(new[] { "map0.mul" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }

        [Fact]
        public void NamesPointingOutsideTheirFolderAreRefused()
        {
            string root = Path.Combine(dir, "root");
            // A base-file name that climbs out of the folder is refused before anything is
            // written.
            bucket.PutText("base/manifest.txt", "../evil.mul\t4\tABCD\n");
            Assert.Throws<InvalidDataException>(() => Installer.Install(root, (s, p) => { }));
            Assert.False(File.Exists(Path.Combine(root, "evil.mul")));

            bucket.PutText("base/manifest.txt", "");
            // A zip entry that climbs two levels up is refused. The missing marker file shows the
            // Orion install did not complete.
            bucket.PutOrion("OrionUO64.exe", "exe", "../../evil.txt", "evil");
            Assert.Throws<InvalidDataException>(() => Installer.Install(root, (s, p) => { }));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(Installer.OrionDir(root), ".jaltario-orion")));
        }

        [Fact]
        public void AnOrionUpdateKeepsThePlayersSettings()
        {
            // After a first install the player edits two settings files. A second install then
            // brings a zip containing its own versions of them.
            Installer.Install(dir, (s, p) => { });
            string orion = Installer.OrionDir(dir);
            File.WriteAllText(Path.Combine(orion, "Orion.cfg"), "FPS=30");
            File.WriteAllText(Path.Combine(orion, "Config", "Config.xml"), "mine");

            bucket.PutOrion("OrionUO64.exe", "new exe", "Orion.cfg", "FPS=60", "Config/Config.xml", "__UO_PATH__",
                            "OA/Config/Default/Options.xml", "theirs", "OA/Plugins/new.txt", "new");
            Installer.Install(dir, (s, p) => { });

            // Program files and new plugins are replaced, the player's Orion.cfg and Config.xml
            // are kept, and Options.xml is written by the installer rather than copied from the
            // zip.
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(orion, "OrionUO64.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(orion, "OA", "Plugins", "new.txt")));
            Assert.Equal("FPS=30", File.ReadAllText(Path.Combine(orion, "Orion.cfg")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(orion, "Config", "Config.xml")));
            Assert.NotEqual("theirs", File.ReadAllText(Path.Combine(orion, "OA", "Config", "Default", "Options.xml")));
        }

        [Fact]
        public void ADamagedSkinLeavesTheClientAsItWas()
        {
            var files = ClientFiles.Build();
            // Applying the whole built list, whatever each file's state, downloads every client
            // file into the empty folder.
            Updater.Apply(dir, files, null);
            byte[] art = File.ReadAllBytes(Path.Combine(dir, "gumpart.mul"));
            byte[] idx = File.ReadAllBytes(Path.Combine(dir, "gumpidx.mul"));

            // One good picture, then one whose index entry lies past the end of gumpidx.mul.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The blob as written: a 7-byte ASCII tag and a count of 2. Then each record has an
            // int (1, then 9999), two ushorts, an int of 2 and two zero bytes.
            w.Write(Encoding.ASCII.GetBytes("EVSKIN1"));
            w.Write(2);
            w.Write(1); w.Write((ushort)1); w.Write((ushort)1); w.Write(2); w.Write(new byte[2]);
            w.Write(9999); w.Write((ushort)1); w.Write((ushort)1); w.Write(2); w.Write(new byte[2]);
            byte[] blob = ms.ToArray();
            bucket.PutGz("skins/broken.gz", blob);
            // Size and hash describe the uncompressed blob, while the bucket serves it
            // gzip-compressed.
            var skin = new Skin { Id = "broken", Label = "Broken", File = "broken.gz", Size = blob.Length, Sha256 = Bucket.Sha(blob) };

            // The apply must throw and leave both art files byte-identical, with every listed file
            // still Ok.
            Assert.Throws<InvalidDataException>(() => Skins.Apply(dir, skin));
            Assert.Equal(art, File.ReadAllBytes(Path.Combine(dir, "gumpart.mul")));
            Assert.Equal(idx, File.ReadAllBytes(Path.Combine(dir, "gumpidx.mul")));
            foreach (var f in files) ClientFiles.Check(dir, f);
            Assert.All(files, f => Assert.Equal(FileState.Ok, f.State));
        }
    }
}
