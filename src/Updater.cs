/*
 * Turns checked client files into an update. Work keeps the files whose State is not Ok. Apply
 * replaces them one by one: each new copy is first written to a staging file next to the target,
 * then the old file is saved into a timestamped backup folder, and only then is the target
 * overwritten. Download files come through DownloadGz, which decompresses gzip data while hashing
 * it and rejects any result whose size or SHA-256 differs from the expected values. Progress is
 * measured on the compressed bytes through CountingStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace BravaTor
{
    static class Updater
    {
        // The public bucket the client's own downloader reads from. Every file
        // is stored gzip-compressed; its sha256 is the checksum of the file as
        // it should sit on disk, so it is checked after decompression.
        public const string DownloadBaseUrl =
            "https://downloads.example/client/";

        public const string BackupFolderName = "JaltarioBackup";

        // Where the current client files are downloaded from.
        // Overridable through JALTARIO_DOWNLOAD_URL so the update path can be
        // re-pointed without editing this file.
        public static string BaseUrl
        {
            get
            {
                string overridden = Environment.GetEnvironmentVariable("JALTARIO_DOWNLOAD_URL");
                // Surrounding spaces in the variable are trimmed, and a blank or whitespace-only
                // value keeps the built-in address.
                if (!string.IsNullOrWhiteSpace(overridden)) return overridden.Trim();
                return DownloadBaseUrl;
            }
        }

        // Whether downloading current files is possible at all.
        public static bool CanDownload { get { return !string.IsNullOrEmpty(BaseUrl); } }

        // Files the update will work on: everything wrong, minus downloadable files
        // when no download address is configured.
        public static List<ClientFile> Work(IEnumerable<ClientFile> files)
        {
            // For example, a Missing Patch file is always kept, while a Different Download file is
            // kept only when CanDownload is true.
            return files.Where(f => f.State != FileState.Ok &&
                                    (f.Kind == FileKind.Patch || CanDownload)).ToList();
        }

        // Performs the replacements and returns the backup folder.
        public static string Apply(string folder, List<ClientFile> work, Action<ClientFile, int> progress)
        {
            // The folder name has one-second resolution, and each backup copy overwrites any file
            // of the same name already in it.
            string backup = Path.Combine(folder, BackupFolderName, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(backup);

            var created = new List<string>();                 // files this update created
            // The skin is cut off before any art file is copied into the backup, so the backup
            // holds the unskinned file. This call sits outside the try block, so a failure here
            // leaves no created.txt.
            if (work.Any(f => f.Name.Equals("gumpart.mul", StringComparison.OrdinalIgnoreCase) ||
                              f.Name.Equals("gumpidx.mul", StringComparison.OrdinalIgnoreCase)))
                Skins.Restore(folder);                 // a skin must not be backed up or kept
            try
            {
                foreach (var f in work)
                {
                    string existing = ClientFiles.FindInFolder(folder, f.Name);
                    string dest = existing ?? Path.Combine(folder, f.Name);
                    // The new content is fully written beside its target before anything is
                    // replaced, so a failed download or copy leaves the existing file untouched.
                    string staging = dest + ".jaltario-new";

                    try
                    {
                        if (f.Kind == FileKind.Download)
                            DownloadTo(f, staging, p => { if (progress != null) progress(f, p); });
                        else
                        {
                            using (Stream src = ClientFiles.OpenResource(f.Resource))
                            using (FileStream dst = File.Create(staging))
                                src.CopyTo(dst);
                        }

                        // The backup is taken only once staging has succeeded. Names with no
                        // existing file are recorded so created.txt can list them.
                        if (existing != null)
                            File.Copy(existing, Path.Combine(backup, Path.GetFileName(existing)), true);
                        else
                            created.Add(f.Name);
                        File.Copy(staging, dest, true);
                    }
                    finally
                    {
                        // The staging file is removed whether the copy succeeded or threw, and
                        // errors while deleting it are ignored.
                        try { if (File.Exists(staging)) File.Delete(staging); } catch { }
                    }
                    // State turns Ok only after the copy. If an exception occurs, the loop stops
                    // and the remaining files keep their old states.
                    f.State = FileState.Ok;
                }
            }
            finally
            {
                // This also runs when an exception is propagating. If the backup folder ended up
                // empty it is deleted, so the returned path can name a folder that no longer
                // exists.
                if (created.Count > 0)
                    File.WriteAllLines(Path.Combine(backup, "created.txt"), created);
                if (!Directory.EnumerateFileSystemEntries(backup).Any())
                    Directory.Delete(backup);
            }
            return backup;
        }

        // Counts the bytes that actually come off the wire, so the bar reflects
        // the download even when the uncompressed count would be meaningless.
        sealed class CountingStream : Stream
        {
            readonly Stream inner;
            readonly long length;
            readonly Action<int> progress;
            long read;
            int last = -1;

            public CountingStream(Stream inner, long length, Action<int> progress)
            { this.inner = inner; this.length = length; this.progress = progress; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = inner.Read(buffer, offset, count);
                read += n;
                if (length > 0 && progress != null)
                {
                    // Example: a ContentLength of 2,000,000 with 500,000 bytes read gives 25. Min
                    // caps the value at 100, and an unknown length (-1) means no progress is
                    // reported at all.
                    int pct = (int)Math.Min(100, read * 100 / length);
                    // The callback fires only when the whole percentage changes, not on every
                    // read.
                    if (pct != last) { last = pct; progress(pct); }
                }
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return read; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        static void DownloadTo(ClientFile f, string path, Action<int> progress)
        {
            // Trimming the trailing slash keeps the URL to a single slash whether or not BaseUrl
            // ends with one.
            DownloadGz(BaseUrl.TrimEnd('/') + "/" + f.DownloadName, path, f.Name, f.Size, f.Sha256, progress);
        }

        // Downloads a gzip-compressed file and checks it before accepting it.
        public static void DownloadGz(string url, string path, string name,
                                      long expectedSize, string expectedSha, Action<int> progress)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "BravaTor";
            req.Timeout = 30000;
            // Timeout limits the wait for the response, while ReadWriteTimeout limits each
            // individual read of the body.
            req.ReadWriteTimeout = 60000;

            // Data flows from the network through the byte counter into gzip decompression, and
            // then both into the file and into the hash.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (var counted = new CountingStream(stream, resp.ContentLength, progress))
            using (var gz = new GZipStream(counted, CompressionMode.Decompress))
            using (var sha = SHA256.Create())
            {
                long size = 0;
                using (FileStream dst = File.Create(path))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        // The hash covers the decompressed bytes, which is the form the expected
                        // checksum describes.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        size += n;
                    }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // The digest is uppercase hex without dashes, and the comparison below ignores
                // case.
                string digest = BitConverter.ToString(sha.Hash).Replace("-", "");

                // On a mismatch the bad file is left at path. Both callers delete their staging or
                // temporary file in a finally block.
                if (size != expectedSize ||
                    !string.Equals(digest, expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(name + " was downloaded but does not match the Jaltario file. Try again later.");
            }
        }
    }
}
