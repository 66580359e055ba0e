/*
 * Starts stubs/bucket.py with python3 on a free loopback port and takes the folder it serves from
 * the first line of its output. It then points the program's download and bucket URLs at it. Tests
 * fill that folder with Put, PutText, PutGz and PutOrion, and Dispose stops the script and deletes
 * the folder. Static helpers supply a free port, hashes in the program's own format, fresh
 * temporary folders and the repository root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BravaTor;
using Xunit;

// The settings that the jobs read are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaTor.Tests
{
    // stubs/bucket.py on a free port of 127.0.0.1, with the program pointed at it; Dir is the folder it serves.
    sealed class Bucket : IDisposable
    {
        /// <summary>
        /// The repository root is found once, by walking up from the test output folder.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string Dir;
        readonly Process server;

        public Bucket()
        {
            int port = FreePort();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "bucket.py") + "\" " + port)
                                   { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its folder. The assertion fails if that line
            // does not name an existing directory.
            Dir = server.StandardOutput.ReadLine();
            Assert.True(Directory.Exists(Dir), "bucket.py did not start");
            // Both variables get the same base with a trailing slash. They are process-wide, so
            // each new Bucket overrides the last.
            Environment.SetEnvironmentVariable("JALTARIO_DOWNLOAD_URL", "http://127.0.0.1:" + port + "/");
            Environment.SetEnvironmentVariable("JALTARIO_BUCKET_URL", "http://127.0.0.1:" + port + "/");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again so the script
            // can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The hash goes through ClientFiles.Hash, so expected values have the same format the
        /// program compares against.
        /// </summary>
        public static string Sha(byte[] data) { return ClientFiles.Hash(new MemoryStream(data)); }

        public void Put(string rel, byte[] data)
        {
            string path = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public void PutText(string rel, string text) { Put(rel, Encoding.UTF8.GetBytes(text)); }

        public void PutGz(string rel, byte[] data)
        {
            var ms = new MemoryStream();
            // The GZipStream must be disposed before ToArray, so its last compressed block is
            // written into ms.
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            Put(rel, ms.ToArray());
        }

        // Replaces the game client's zip and its published hash.
        public void PutOrion(params string[] namesAndTexts)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed, which writes the zip's
            // directory. Arguments come in pairs: even positions are entry names, odd positions
            // their text.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(namesAndTexts[i]).Open()))
                        w.Write(namesAndTexts[i + 1]);
            Put("orion/jaltario-orion.zip", ms.ToArray());
            // The published hash is computed from the very bytes just stored as the zip.
            PutText("orion/jaltario-orion.zip.sha256", Sha(ms.ToArray()));
        }

        public static string NewFolder()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each folder name is
            // unique.
            string d = Path.Combine(Path.GetTempPath(), "bravator-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Walks up parent folders until one contains stubs/bucket.py.
        /// </summary>
        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "stubs", "bucket.py"))) d = d.Parent;
            return d.FullName;
        }

        public void Dispose()
        {
            // Failures are swallowed, so cleaning up a script that already ended, or a folder
            // still in use, does not fail the test.
            try { server.Kill(); server.WaitForExit(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
