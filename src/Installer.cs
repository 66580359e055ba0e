/*
 * Installs the game client, the shard's own files and a launcher program under one root folder,
 * and later starts that launcher. Install runs three stages in order: base client files listed in
 * a remote manifest, the shard files through ClientFiles and Updater, then a launcher zip,
 * reporting progress as roughly 0-80, 80-92 and 92-100 percent. Each download is checked against a
 * SHA-256 before it replaces anything, and names from manifests or zip entries are resolved
 * through PathInside so they stay under their folder. A marker file in the launcher folder records
 * the zip hash last installed and shows whether placeholder paths were already filled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace BravaTor
{
    // First-run install and the Play button. Everything downloads from one bucket:
    //   <root>\Client   the UO client, part files individually (base/manifest.txt)
    //                   plus the Jaltario files above, which the file updater manages
    //   <root>\Orion    OrionUO (orion/jaltario-orion.zip)
    //
    // OrionUO ships with an empty UO path; the marker file makes sure the paths are
    // filled in exactly once and never written over again.
    internal static class Installer
    {
        private const string BucketUrl = "https://files.shard.example/";
        /// <summary>
        /// Name of the marker file in the launcher folder; it holds the hash of the last zip
        /// extracted there.
        /// </summary>
        private const string OrionMarker = ".jaltario-orion";
        /// <summary>
        /// Host and port separated by a comma, written into Login.cfg and passed on the command
        /// line by Play.
        /// </summary>
        private const string LoginServer = "login.shard.example,5003";

        // JALTARIO_BUCKET_URL points the installer at any HTTP server serving base/ and
        // orion/ - for testing the install path without touching the live bucket.
        internal static string Bucket
        {
            // An unset or blank variable falls back to BucketUrl, and all trailing slashes are
            // trimmed before one is added, so a value ending in "//" ends in a single "/".
            get
            {
                string b = Environment.GetEnvironmentVariable("JALTARIO_BUCKET_URL");
                return (string.IsNullOrWhiteSpace(b) ? BucketUrl : b.Trim()).TrimEnd('/') + "/";
            }
        }
        public const string DefaultRoot = @"C:\Jaltario";

        public static string ClientDir(string root) { return Path.Combine(root, "Client"); }
        public static string OrionDir(string root)  { return Path.Combine(root, "Orion"); }

        public static bool IsInstalled(string root)
        {
            // Only checks that the client folder passes IsClientFolder and that the launcher
            // executable exists; versions and hashes are not checked.
            return ClientFiles.IsClientFolder(ClientDir(root))
                && File.Exists(Path.Combine(OrionDir(root), "OrionUO64.exe"));
        }

        /// <summary>
        /// The stages run in this order and an exception from any stage stops the rest; progress
        /// receives a status text and an overall percentage.
        /// </summary>
        public static void Install(string root, Action<string, int> progress)
        {
            Directory.CreateDirectory(ClientDir(root));
            InstallBase(root, progress);
            InstallShardFiles(root, progress);
            InstallOrion(root, progress);
        }

        /// <summary>
        /// Writes Login.cfg, then starts the launcher with its own folder as the working directory
        /// and does not wait for it to exit.
        /// </summary>
        public static void Play(string root)
        {
            string client = ClientDir(root);
            string orion = OrionDir(root);

            // -login overrides anything set in the OrionUO UI.
            File.WriteAllText(Path.Combine(client, "Login.cfg"), "LoginServer=" + LoginServer + "\r\n");

            // Backslashes become forward slashes, and the argument is quoted only when the path
            // holds a space, so C:/My Games/Client gives "-uopath|C:/My Games/Client" in quotes.
            string uo = client.Replace('\\', '/');
            string args = "-login|" + LoginServer + " "
                        + (uo.Contains(" ") ? "\"-uopath|" + uo + "\"" : "-uopath|" + uo);

            Process.Start(new ProcessStartInfo(Path.Combine(orion, "OrionUO64.exe"), args) {
                WorkingDirectory = orion,
                UseShellExecute = false,
            });
        }

        private static string GetText(string url)
        {
            // Uses the same cache-busting as the shard manifest fetch, but network errors
            // propagate and abort the install.
            var req = (HttpWebRequest)WebRequest.Create(url + "?t=" + DateTime.UtcNow.Ticks);
            req.UserAgent = "BravaTor";
            req.Timeout = 20000;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var resp = req.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream()))
                return rd.ReadToEnd();
        }

        // The client itself, straight from UO's own files. The manifest lives next to them.
        private static void InstallBase(string root, Action<string, int> progress)
        {
            // Blank lines and lines starting with # are dropped; each remaining line is name, size
            // and hash separated by tabs, and the name may contain forward-slash subfolders.
            var lines = GetText(Bucket + "base/manifest.txt")
                .Split('\n').Select(l => l.Trim('\r', ' '))
                .Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();

            string client = ClientDir(root);
            for (int i = 0; i < lines.Count; i++)
            {
                string[] parts = lines[i].Split('\t');
                string name = parts[0];
                long size = long.Parse(parts[1]);
                string path = PathInside(client, name.Replace('/', Path.DirectorySeparatorChar));

                // The client takes the first 80% of the bar.
                int overall = i * 80 / lines.Count;
                // overall is i*80/count, so with 40 files the seventh (i = 6) reports 12, and the
                // bar never reaches 80 inside this loop.
                progress(name, overall);

                // Files already at the right size and hash are skipped, so a rerun only fetches
                // what changed or is missing.
                if (IsCurrent(path, size, parts[2])) continue;

                // The update downloads whole, verifies, and is swapped in with File.Copy.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Downloading to a side file means a failed or mismatched download leaves the
                // existing file untouched; the finally block deletes the side file either way.
                string tmp = path + ".jaltario-new";
                try
                {
                    // Each path segment is escaped separately, so slashes stay as separators while
                    // spaces and other characters are encoded.
                    Updater.DownloadGz(Bucket + "base/" + string.Join("/", name.Split('/')
                                       .Select(Uri.EscapeDataString)) + ".gz",
                                       tmp, name, size, parts[2],
                                       pct => progress(name + " " + pct + "%", overall));
                    File.Copy(tmp, path, true);
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }
        }

        // A relative name from a manifest or archive, resolved under its folder.
        private static string PathInside(string folder, string relative)
        {
            // Appending a separator to the base stops a sibling such as Client2 from passing the
            // prefix check for Client; a name whose ".." parts resolve outside the folder throws
            // InvalidDataException.
            string baseDir = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, relative));
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The file name " + relative + " points outside " + folder + ".");
            return full;
        }

        private static bool IsCurrent(string path, long size, string sha)
        {
            // The length is compared first, so a file of the wrong size is rejected without being
            // hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
            using (var f = File.OpenRead(path))
                return string.Equals(ClientFiles.Hash(f), sha, StringComparison.OrdinalIgnoreCase);
        }

        private static void InstallShardFiles(string root, Action<string, int> progress)
        {
            // The list is built and checked the same way as in the file updater, and the checked
            // list is handed to Updater.Work, whose result Updater.Apply processes.
            string client = ClientDir(root);
            var files = ClientFiles.Build();
            foreach (var f in files) ClientFiles.Check(client, f);
            var work = Updater.Work(files);

            int done = 0;
            ClientFile current = null;
            Updater.Apply(client, work, (f, pct) => {
                // done counts distinct files by reference, so the bar moves 12/count per file;
                // with 4 files the second reports 80 + 2*12/4 = 86. Math.Max keeps the division
                // valid when the work list is empty.
                if (!ReferenceEquals(f, current)) { current = f; done++; }
                progress(f.Name + " " + pct + "%", 80 + done * 12 / Math.Max(1, work.Count));
            });
        }

        private static void InstallOrion(string root, Action<string, int> progress)
        {
            string orion = OrionDir(root);
            string marker = Path.Combine(orion, OrionMarker);

            // The expected hash comes from a small text file next to the zip; when the marker
            // holds the same hash, this version is already extracted and nothing is downloaded.
            string sha = GetText(Bucket + "orion/jaltario-orion.zip.sha256").Trim();
            if (File.Exists(marker) &&
                string.Equals(File.ReadAllText(marker).Trim(), sha, StringComparison.OrdinalIgnoreCase))
                return;

            // Only a missing marker counts as a first install; a marker with another hash means an
            // update, which keeps player settings and skips FillPaths.
            bool firstInstall = !File.Exists(marker);

            Directory.CreateDirectory(orion);
            // The zip goes into the root folder, not the launcher folder, and the finally block
            // deletes it whether or not the install succeeds.
            string zip = Path.Combine(root, "jaltario-orion.zip.jaltario-new");
            try
            {
                progress("Orion", 92);
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "BravaTor";
                    wc.DownloadFile(Bucket + "orion/jaltario-orion.zip", zip);
                }
                // The hash is checked before anything is extracted, so a mismatched download
                // changes nothing in the launcher folder.
                using (var z = File.OpenRead(zip))
                    if (!string.Equals(ClientFiles.Hash(z), sha, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Orion was downloaded but does not match the Jaltario file. Try again later.");

                // Nothing already extracted is deleted here; a re-extract overwrites
                // by itself. An update leaves the player's own configuration alone.
                using (var z = ZipFile.OpenRead(zip))
                    foreach (var e in z.Entries)
                    {
                        // Zip entry names use forward slashes; names ending in a slash are
                        // folders, which are created as needed for the files inside them.
                        if (e.FullName.EndsWith("/")) continue;    // directory entry
                        if (!firstInstall && IsPlayerSetting(e.FullName)) continue;
                        string dest = PathInside(orion, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                    }

                // The marker is written last, so if extraction or path filling throws, the next
                // run sees no matching marker and retries; with no marker at all it is still
                // treated as a first install.
                if (firstInstall) FillPaths(root);    // once only - never again on update

                File.WriteAllText(marker, sha);
                progress("Done", 100);
            }
            finally
            {
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        // What the player picks inside Orion. Everything under these folders is kept
        // on every update; only a fresh install unpacks over them.
        private static bool IsPlayerSetting(string name)
        {
            // Matches raw zip entry names, which use forward slashes, and the comparison is
            // case-sensitive.
            return name == "Orion.cfg"
                || name.StartsWith("Config/")
                || name.StartsWith("OrionGlobalProfiles/")
                || name.StartsWith("OA/Config/");
        }

        private static void FillPaths(string root)
        {
            // Replaces the __UO_PATH__ and __ORION_PATH__ placeholders in three configuration
            // files with forward-slash paths; any of those files that doesn't exist is skipped.
            string uo = ClientDir(root).Replace('\\', '/');
            string orion = OrionDir(root).Replace('\\', '/');
            foreach (string rel in new[] { @"Config\Config.xml", @"Config\Profiles.xml", @"OA\Config\Default\Options.xml" })
            {
                string path = Path.Combine(OrionDir(root), rel.Replace('\\', Path.DirectorySeparatorChar));
                if (File.Exists(path))
                    File.WriteAllText(path, File.ReadAllText(path)
                        .Replace("__UO_PATH__", uo).Replace("__ORION_PATH__", orion));
            }
        }
    }
}
