/*
 * Runs each of the program's jobs end to end: check, update, install and play, skin, and the
 * window snapshot. The tests call ClientFiles, Updater, Installer and Skins in the same order the
 * window does, and assert on the files this leaves behind. xUnit creates a fresh instance for each
 * test, so every test gets its own temporary folder. Dispose deletes that folder and stops the
 * Bucket if the test started one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using BravaTor;
using Xunit;

namespace BravaTor.Tests
{
    // One test a job, through the program's own classes as Program.Main joins them.
    public sealed class JobTests : IDisposable
    {
        readonly string dir = Bucket.NewFolder();
        Bucket bucket;

        public void Dispose()
        {
            bucket?.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        static byte[] Resource(string name)
        {
            // Reads one of the program's own embedded resources as bytes, to seed a file that must
            // match its listed hash.
            using (var s = ClientFiles.OpenResource(name))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        [Fact]
        public void CheckJobClassifiesTheBuiltInListWhenNoServerAnswers()
        {
            // The port was free a moment ago, so nothing answers there and Build falls back to the
            // built-in list.
            Environment.SetEnvironmentVariable("JALTARIO_DOWNLOAD_URL", "http://127.0.0.1:" + Bucket.FreePort() + "/");
            File.WriteAllBytes(Path.Combine(dir, "hues.mul"), Resource("patch.hues.mul"));
            File.WriteAllText(Path.Combine(dir, "radarcol.mul"), "other content");
            // The file is empty and its name is upper case, yet it is expected as map0.mul in
            // state Different. Name matching ignores case, and a present wrong file is Different,
            // not Missing.
            File.WriteAllText(Path.Combine(dir, "MAP0.MUL"), "");

            var files = ClientFiles.Build();
            foreach (var f in files) ClientFiles.Check(dir, f);

            Assert.Equal("built-in", ClientFiles.Source);
            Assert.Equal(FileState.Ok, files.Single(f => f.Name == "hues.mul").State);
            Assert.Equal(FileState.Different, files.Single(f => f.Name == "radarcol.mul").State);
            Assert.Equal(FileState.Missing, files.Single(f => f.Name == "verdata.mul").State);
            Assert.Equal(FileState.Different, files.Single(f => f.Name == "map0.mul").State);
            // The folder counts as a client folder only once a tiledata file exists. An empty
            // TileData.Mul in mixed case is enough, so presence decides, not content.
            Assert.False(ClientFiles.IsClientFolder(dir));
            File.WriteAllText(Path.Combine(dir, "TileData.Mul"), "");
            Assert.True(ClientFiles.IsClientFolder(dir));
        }

        // The update job: the server's files replace wrong and missing ones, with a backup.
        string Update()
        {
            // Check, apply the pending work, then check again. Every file must end Ok, and the
            // backup folder is returned for the caller's assertions.
            var files = ClientFiles.Build();
            foreach (var f in files) ClientFiles.Check(dir, f);
            string backup = Updater.Apply(dir, Updater.Work(files), null);
            foreach (var f in files) ClientFiles.Check(dir, f);
            Assert.All(files, f => Assert.Equal(FileState.Ok, f.State));
            return backup;
        }

        [Fact]
        public void UpdateJobReplacesWrongAndMissingFilesWithABackup()
        {
            bucket = new Bucket();
            // The two wrong files must land in the backup unchanged. created.txt lists, in this
            // order, the three files that did not exist before.
            File.WriteAllText(Path.Combine(dir, "map0.mul"), "old map");
            File.WriteAllText(Path.Combine(dir, "gump.def"), "old gumps");

            string backup = Update();

            Assert.Equal("server", ClientFiles.Source);
            Assert.Equal("old map", File.ReadAllText(Path.Combine(backup, "map0.mul")));
            Assert.Equal("old gumps", File.ReadAllText(Path.Combine(backup, "gump.def")));
            Assert.Equal(new[] { "tiledata.mul", "gumpart.mul", "gumpidx.mul" },
                         File.ReadAllLines(Path.Combine(backup, "created.txt")));
        }

        [Fact]
        public void InstallThenPlayStartsTheGameWithTheLoginAndClientPath()
        {
            bucket = new Bucket();
            Installer.Install(dir, (s, p) => { });

            // Install must leave the client's music, the marker file in the Orion folder, and an
            // Options.xml with both paths in forward-slash form and no "__" placeholder left.
            string client = Installer.ClientDir(dir), orion = Installer.OrionDir(dir);
            Assert.True(Installer.IsInstalled(dir));
            Assert.True(File.Exists(Path.Combine(client, "Music", "Digital", "intro.mp3")));
            Assert.True(File.Exists(Path.Combine(orion, ".jaltario-orion")));
            string options = File.ReadAllText(Path.Combine(orion, "OA", "Config", "Default", "Options.xml"));
            Assert.Contains(client.Replace('\\', '/'), options);
            Assert.Contains(orion.Replace('\\', '/'), options);
            Assert.DoesNotContain("__", options);

            Installer.Play(dir);
            string started = Path.Combine(orion, "started.txt");
            // Polls up to 200 times at 100 ms, so about 20 seconds, for the stub client's
            // started.txt. It then waits 200 ms more so the write can finish.
            for (int i = 0; i < 200 && !File.Exists(started); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal("LoginServer=login.shard.example,5003", File.ReadAllText(Path.Combine(client, "Login.cfg")).Trim());
            // The stub records its working folder and arguments. Play must start it in the Orion
            // folder with the login and the client path.
            Assert.Equal(new[] { orion, "-login|login.shard.example,5003 -uopath|" + client }, File.ReadAllLines(started));
        }

        [Fact]
        public void SkinJobAppendsTheSkinAndTheDefaultRestoresTheClient()
        {
            bucket = new Bucket();
            Update();
            byte[] art = File.ReadAllBytes(Path.Combine(dir, "gumpart.mul"));
            byte[] idx = File.ReadAllBytes(Path.Combine(dir, "gumpidx.mul"));
            var skins = Skins.Load();
            // Load lists the default skin first, then ember and frost.
            Assert.Equal(new[] { Skins.DefaultId, "ember", "frost" }, skins.Select(s => s.Id));

            Skins.Apply(dir, skins[1]);
            byte[] skinned = File.ReadAllBytes(Path.Combine(dir, "gumpart.mul"));
            byte[] index = File.ReadAllBytes(Path.Combine(dir, "gumpidx.mul"));
            // The skin is appended: the original art stays as a prefix and grows by 4*2*2 + 8*8*2
            // = 144 bytes.
            Assert.Equal(art, skinned.Take(art.Length));
            Assert.Equal(4 * 2 * 2 + 8 * 8 * 2, skinned.Length - art.Length);
            // In 12-byte index records, record 3 starts at byte 36. Its first int must point at
            // the old end of the art, and its int at byte 44 must hold (4 << 16) | 2.
            Assert.Equal(art.Length, BitConverter.ToInt32(index, 3 * 12));
            Assert.Equal((4 << 16) | 2, BitConverter.ToInt32(index, 3 * 12 + 8));
            var files = ClientFiles.Build();
            foreach (var f in files) ClientFiles.Check(dir, f);
            // A skinned client still checks as Ok for every listed file.
            Assert.All(files, f => Assert.Equal(FileState.Ok, f.State));

            // Applying the default restores both files byte for byte.
            Skins.Apply(dir, skins[0]);
            Assert.Equal(art, File.ReadAllBytes(Path.Combine(dir, "gumpart.mul")));
            Assert.Equal(idx, File.ReadAllBytes(Path.Combine(dir, "gumpidx.mul")));
        }

        [Fact]
        public void SnapshotDrawsTheWindow()
        {
            // The configuration folder name, such as Debug, is taken from the test output path to
            // find the program built in the same configuration.
            string exe = Path.Combine(Bucket.Repo, "src", "bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "BravaTor.exe");
            string png = Path.Combine(dir, "window.png");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --snapshot \"" + png + "\"")
                                  { UseShellExecute = false, WorkingDirectory = dir });
            // The program must write the PNG and exit within 60 seconds in --snapshot mode.
            Assert.True(p.WaitForExit(60000), "the window did not close");

            using (var bmp = new Bitmap(png))
            {
                var colours = new System.Collections.Generic.HashSet<int>();
                // Samples every fourth pixel in both directions. More than 20 distinct colours
                // shows that real drawing happened.
                for (int x = 0; x < bmp.Width; x += 4)
                    for (int y = 0; y < bmp.Height; y += 4) colours.Add(bmp.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 20, "the snapshot is nearly one colour");
            }
        }
    }
}
