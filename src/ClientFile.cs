/*
 * Builds the list of shard files a client folder should hold and checks each one against disk.
 * Build prefers a tab-separated manifest fetched from Updater.BaseUrl and falls back to a fixed
 * list; the manifest fetch also records in NewerUpdater whether a later version of this program is
 * advertised. Patch entries carry a resource name and a hash of that embedded resource, while
 * download entries carry an expected size, hash and gzip download name. Check sets each entry's
 * State by comparing size and SHA-256 with the file found case-insensitively in a folder, and
 * DetectClientFolder probes likely locations for a folder holding the map and tile data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace BravaTor
{
    /// <summary>
    /// One file the client folder should hold, either a patch carried inside this program or a
    /// download verified by size and hash; State and Progress are the mutable status of that entry.
    /// </summary>
    internal sealed class ClientFile
    {
        public string Name;
        public FileKind Kind;
        public string Description;

        // Patch tier - the file shipped in this exe.
        public string Resource;

        // Download tier - the file comes from the Jaltario bucket.
        public long Size;
        /// <summary>
        /// Uppercase hex without dashes when computed by Hash; every comparison ignores case, so
        /// manifest values may use either case.
        /// </summary>
        public string Sha256;
        public string DownloadName;    // name of the downloaded file

        /// <summary>
        /// Set by Check to Missing, Different or Ok.
        /// </summary>
        public FileState State;
        public int Progress = -1;      // -1 = not transferring
    }

    internal static class ClientFiles
    {
        // Set by Build to a newer updater version when the server advertises one.
        public static string NewerUpdater;

        // Where the shard's files come from. Tries manifest.txt on the server first,
        // so the list can change without editing the source.
        public static string Source = "built-in";   // "built-in" or "server"

        /// <summary>
        /// Sets Source to match whichever list it returns, so an empty or failed manifest both mean
        /// the built-in list is used. Each call fetches the manifest again and resets NewerUpdater
        /// first.
        /// </summary>
        public static List<ClientFile> Build()
        {
            var live = LoadManifest();
            if (live != null && live.Count > 0)
            {
                Source = "server";
                return live;
            }
            Source = "built-in";
            return BuiltIn();
        }

        /// <summary>
        /// Returns null when downloads are disabled or on any failure, and otherwise a list that
        /// may be empty. Each data line is name, size, hash and an optional description separated
        /// by tabs; lines with fewer than three fields or a non-numeric size are skipped silently.
        /// </summary>
        private static List<ClientFile> LoadManifest()
        {
            NewerUpdater = null;
            if (!Updater.CanDownload) return null;
            try
            {
                // The tick count makes each URL unique, and together with the no-cache policy it
                // means an edited manifest is read at once instead of a cached copy.
                var req = (HttpWebRequest)WebRequest.Create(
                    Updater.BaseUrl.TrimEnd('/') + "/manifest.txt?t=" + DateTime.UtcNow.Ticks);
                req.UserAgent = "BravaTor";
                req.Timeout = 15000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                string text;
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream()))
                    text = rd.ReadToEnd();

                var list = new List<ClientFile>();
                foreach (var raw in text.Split('\n'))
                {
                    // Trimming carriage returns lets a manifest saved with CRLF line endings parse
                    // the same as one with LF endings.
                    var line = raw.Trim('\r', ' ');
                    if (line.Length == 0) continue;

                    if (line.StartsWith("#updater ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(9) drops "#updater " including its space; for example
                        // "#updater 1.4.2" yields "1.4.2", which becomes NewerUpdater only if it
                        // parses and is greater than this assembly's version, say 1.4.0.
                        var ver = line.Substring(9).Trim();
                        Version v;
                        if (Version.TryParse(ver, out v) &&
                            v > Assembly.GetExecutingAssembly().GetName().Version)
                            NewerUpdater = ver;
                        continue;
                    }
                    // This test comes after the updater directive so that the directive is not
                    // skipped as a comment.
                    if (line.StartsWith("#")) continue;    // comment

                    string[] parts = line.Split('\t');
                    long size;
                    if (parts.Length < 3 || !long.TryParse(parts[1], out size)) continue;
                    // Manifest entries are always download entries; the gzip name is the
                    // lowercased file name plus .gz, so Map0.mul becomes map0.mul.gz.
                    list.Add(new ClientFile
                    {
                        Name = parts[0],
                        Kind = FileKind.Download,
                        Size = size,
                        Sha256 = parts[2],
                        Description = parts.Length > 3 ? parts[3] : "",
                        DownloadName = parts[0].ToLowerInvariant() + ".gz",
                    });
                }
                return list;
            }
            catch
            {
                return null;   // no network, or the manifest is not there yet
            }
        }

        /// <summary>
        /// Fallback list used when the manifest can't be read. Each patch entry hashes its embedded
        /// resource while the list is built, so a missing resource throws here.
        /// </summary>
        private static List<ClientFile> BuiltIn()
        {
            return new List<ClientFile>
            {
                Patch("Skills.idx", "Hides the skills that are disabled on Jaltario"),
                Patch("Bodyconv.def", "Classic daemon graphic"),
                Patch("hues.mul",     "Jaltario colors"),
                Patch("radarcol.mul", "Minimap colors (black minimap without it)"),
                Patch("verdata.mul",  "Neverlands-style gumps (paperdoll, status, menus)"),
                Patch("skills.mul",   "Skill list: Snooping can be used from the skills window"),

                Download("map0.mul",      89915392L,  "4163FB7F0AD5BE464A9D1406AEE7B7418C4A2829422922FEB1C6222AF7213D89", "Map data (must match the server)"),
                Download("staidx0.mul",    5505024L,  "A091DA2E9760D6764388F6803B4346548CC41B744428119080CD78D959C10D67", "Map data (must match the server)"),
                Download("statics0.mul",  22460165L,  "39711537E40F160DA63B8DAEA23A4BE62D541E920057830ADF50A28D74B124B8", "Map data (must match the server)"),
                Download("mapdif0.mul",     275380L,  "46289D69B06A4AD24A76709AC4268EED1440A803DA89716912A5E33873524E3D", "Map data (must match the server)"),
                Download("mapdifl0.mul",      5620L,  "1EC6CCCBEE31E1E193C5C3A50C60BD26D596A397816F50E3C8ABC1A4F15DCC72", "Map data (must match the server)"),
                Download("stadif0.mul",     146790L,  "5EBE135BE96F2B9EA9E56AD80AC405E6414E13A14C879E820D9231DC015A1496", "Map data (must match the server)"),
                Download("stadifi0.mul",     21684L,  "1BD60B5BB85027435C6B74FF7213E2E368BBE914DFC418F23529BBB556C1EEE3", "Map data (must match the server)"),
                Download("stadifl0.mul",      7228L,  "DD892B6E46CEEE94235BB4A847DDB3B5D78188772A621C3048E68BE1E78988D8", "Map data (must match the server)"),
                Download("tiledata.mul", 1036288L,  "9ACC4FA8B251C8B26D0777D6E58C77A721E681109F3F93FF4BBA43EFD46ADFEE", "Tile heights and walls; stackable potions (must match the server)"),
                Download("multi.mul",     592560L,  "E387D12F962470805FE17AB1A5DA5D413D3C416DA16296A82B1F5F02707B2866", "House and boat shapes (must match the server)"),
                Download("multi.idx",      98184L,  "251F73F54400ADB96947E6A01AFF4EB7F72FFB78C70CA3B537AB4B8635B85ABE", "House and boat shapes (must match the server)"),
                Download("gumpart.mul", 45915640L,  "6D0BF6EABA42E60B43B85F599287D1D9F30E709AC6F3C8F09A091CC79D96A61C", "Gump art: windows and menus of the Jaltario client"),
                Download("gumpidx.mul",   786432L,  "97154F4E932B237350A067C74A1DE618D9DE703C065FAE5AE007CD83AEF1E436", "Gump art index"),
                Download("gump.def",        1306L,  "91D5EFE55F8AB9011CB220D2DF3A5CCC2DD45B46971D64D8698F80C6934E671E", "Gump replacements"),
            };
        }

        private static ClientFile Patch(string name, string description)
        {
            // The resource name is "patch." plus the file name; Size stays 0 and DownloadName
            // stays null for patch entries.
            var f = new ClientFile { Name = name, Kind = FileKind.Patch, Description = description, Resource = "patch." + name };
            using (var s = OpenResource(f.Resource)) f.Sha256 = Hash(s);
            return f;
        }

        private static ClientFile Download(string name, long size, string sha256, string description)
        {
            return new ClientFile {
                Name = name, Kind = FileKind.Download, Description = description,
                Size = size, Sha256 = sha256,
                DownloadName = name.ToLowerInvariant() + ".gz",
            };
        }

        public static Stream OpenResource(string name)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Throws instead of returning null, so a missing embedded file fails with its name in
            // the message.
            if (s == null) throw new InvalidOperationException("Missing resource " + name);
            return s;
        }

        public static string Hash(Stream s)
        {
            // Reads the stream from its current position to the end and returns uppercase hex
            // without separators, 64 characters for SHA-256.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
        }

        // One file by name in a folder (MUL file names on Windows are case-insensitive).
        public static string FindInFolder(string folder, string name)
        {
            // The exact-case path is tried first, so the folder is scanned only when it misses;
            // returns null when no file name matches.
            string p = Path.Combine(folder, name);
            if (File.Exists(p)) return p;
            foreach (var f in Directory.EnumerateFiles(folder))
                if (string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Sets f.State to Missing, Different or Ok; a file that can't be found by name is Missing,
        /// and for download entries the hash is computed only after the size already matches.
        /// </summary>
        public static void Check(string folder, ClientFile f)
        {
            string path = FindInFolder(folder, f.Name);
            if (path == null) { f.State = FileState.Missing; return; }

            // When Skins.BaseView supplies a stream, that stream and the size it reports are
            // compared instead of the file on disk, and both size and hash must match for Ok.
            Stream view = Skins.BaseView(folder, f.Name, out long viewSize);
            if (view != null)
            {
                using (view)
                    f.State = viewSize == f.Size &&
                              string.Equals(Hash(view), f.Sha256, StringComparison.OrdinalIgnoreCase)
                              ? FileState.Ok : FileState.Different;
                return;
            }

            // Map files: cheap size check first, hash only when the size already matches.
            if (f.Kind == FileKind.Download && new FileInfo(path).Length != f.Size)
            { f.State = FileState.Different; return; }

            // Patch entries carry no size and reach this hash on every check; download entries
            // reach it only with a matching length, such as 89915392 bytes for map0.mul.
            using (var s = File.OpenRead(path))
                f.State = string.Equals(Hash(s), f.Sha256, StringComparison.OrdinalIgnoreCase)
                          ? FileState.Ok : FileState.Different;
        }

        /// <summary>
        /// Returns the first candidate, in the order added, that IsClientFolder accepts, or null.
        /// This program's own folder comes first, then install paths read from the registry, then
        /// fixed folders.
        /// </summary>
        public static string DetectClientFolder()
        {
            var candidates = new List<string> { AppDomain.CurrentDomain.BaseDirectory };

            // Registry where the original UO installer put the client.
            foreach (string key in new[] {
                @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0",
                @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0"})
            {
                // Registry errors are swallowed, so an unreadable key only drops that one
                // candidate.
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(key))
                    {
                        // k is null when the key doesn't exist; otherwise the folder of the
                        // ExePath value becomes a candidate.
                        string exe = k?.GetValue("ExePath") as string;
                        if (!string.IsNullOrEmpty(exe)) candidates.Add(Path.GetDirectoryName(exe));
                    }
                }
                catch { }
            }

            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            candidates.Add(Path.Combine(pf86, @"EA Games\Ultima Online Mondain's Legacy"));
            candidates.Add(Path.Combine(pf86, @"Electronic Arts\Ultima Online Classic"));
            candidates.Add(@"C:\UO-Jaltario");
            candidates.Add(@"C:\Jaltario");

            // Find stops at the first folder that passes, so later candidates are never examined
            // once one matches.
            return candidates.Find(IsClientFolder);
        }

        public static bool IsClientFolder(string folder)
        {
            // A folder counts when it exists and holds map0.mul and tiledata.mul in any letter
            // case; their contents are not checked.
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                && FindInFolder(folder, "map0.mul") != null
                && FindInFolder(folder, "tiledata.mul") != null;
        }
    }
}
