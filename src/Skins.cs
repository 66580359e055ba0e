using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BravaTor
{
    // The interface skins offered by the updater.
    //
    // A skin changes how the game's buttons and frames look. It does that by
    // making the game read its normal art file with extra pictures appended.
    // "Jaltario" means the game untouched - the client is never changed
    // unless one is chosen.
    sealed class Skin
    {
        /// <summary>
        /// File is "-" for the untouched choice. Otherwise it is the file's name under skins/ in
        /// the bucket.
        /// </summary>
        public string Id, Label, Description, File;
        /// <summary>
        /// Size and Sha256 describe the decompressed skin, and Fetch checks both.
        /// </summary>
        public long Size;
        public string Sha256;
        public bool IsDefault { get { return File == "-"; } }
        public override string ToString() { return Label; }
    }

    static class Skins
    {
        public const string DefaultId = "jaltario";
        const string Folder = "JaltarioSkin";
        /// <summary>
        /// Every skin blob must begin with these ASCII bytes.
        /// </summary>
        const string Magic = "EVSKIN1";

        static string Dir(string client) { return Path.Combine(client, Folder); }
        static string StatePath(string client) { return Path.Combine(Dir(client), "state.txt"); }
        static string BaseIdx(string client) { return Path.Combine(Dir(client), "gumpidx.base"); }
        static string ChoicePath(string client) { return Path.Combine(Dir(client), "choice.txt"); }

        // The catalogue the bucket publishes.
        public static List<Skin> Load()
        {
            var list = new List<Skin>();
            try
            {
                // The tick count makes every URL unique, so no cache hands back an old catalogue.
                var req = (HttpWebRequest)WebRequest.Create(
                    Installer.Bucket + "skins/skins.txt?t=" + DateTime.UtcNow.Ticks);
                req.UserAgent = "BravaTor";
                req.Timeout = 15000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                    System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                string txt;
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream()))
                    txt = rd.ReadToEnd();
                foreach (var raw in txt.Split('\n'))
                {
                    var line = raw.Trim('\r', ' ');
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Fields are tab-separated: id, label, file, size, sha256, then an optional
                    // description. Shorter lines are skipped.
                    var f = line.Split('\t');
                    if (f.Length < 5) continue;
                    // A size that cannot be parsed stays 0, which will not match a non-empty
                    // download.
                    long size; long.TryParse(f[3], out size);
                    list.Add(new Skin { Id = f[0], Label = f[1], File = f[2], Size = size,
                                        Sha256 = f[4], Description = f.Length > 5 ? f[5] : "" });
                }
            }
            catch { /* no skins offered - the game stays as it is */ }
            // The untouched choice is always offered, and first, even when the catalogue could not
            // be read.
            if (!list.Any(s => s.IsDefault))
                list.Insert(0, new Skin { Id = DefaultId, Label = "Jaltario",
                                          File = "-", Description = "The classic grey stone interface" });
            return list;
        }

        public static string Chosen(string client)
        {
            // A missing or unreadable choice file means the untouched client.
            try { return File.Exists(ChoicePath(client)) ? File.ReadAllText(ChoicePath(client)).Trim() : DefaultId; }
            catch { return DefaultId; }
        }

        public static void SaveChoice(string client, string id)
        {
            Directory.CreateDirectory(Dir(client));
            File.WriteAllText(ChoicePath(client), id);
        }

        // The recorded skin and the art file's length before and after it, so a
        // skin's bytes are always cut off again before it is replaced.
        static Dictionary<string, string> State(string client)
        {
            string p = StatePath(client);
            if (!File.Exists(p)) return null;
            // Each line is key=value, split at the first '=' only. Lines without one are ignored.
            var s = File.ReadAllLines(p)
                .Select(l => l.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
                .ToDictionary(x => x[0], x => x[1]);

            // If gumpart.mul was replaced since (update, repair, or by hand), a
            // recorded skin is no longer sitting on it - cutting at the
            // remembered length would throw away the fresh file. Drop the
            // stale record.
            string art = ClientFiles.FindInFolder(client, "gumpart.mul");
            if (art == null || !s.ContainsKey("artfull")
                || new FileInfo(art).Length != long.Parse(s["artfull"])
                || !File.Exists(BaseIdx(client)))
            {
                Forget(client);
                return null;
            }
            return s;
        }

        static void Forget(string client)
        {
            try { File.Delete(StatePath(client)); } catch { }
            try { File.Delete(BaseIdx(client)); } catch { }
        }

        // A stream of the art file as it was before any skin, or null when no
        // skin is in place.
        public static Stream BaseView(string client, string name, out long length)
        {
            length = 0;
            string nm = name.ToLowerInvariant();
            // Only the two gump files can carry a skin, so no other file has a base view.
            if (nm != "gumpart.mul" && nm != "gumpidx.mul") return null;
            var s = State(client);
            if (s == null) return null;                       // no skin in place
            if (nm == "gumpidx.mul")
            {
                length = new FileInfo(BaseIdx(client)).Length;
                return File.OpenRead(BaseIdx(client));
            }
            length = long.Parse(s["artbase"]);
            // Bound the read: the skin's pixel data sits after this point in
            // the same file and must never be served as if it were base data.
            return new LimitedStream(File.OpenRead(ClientFiles.FindInFolder(client, "gumpart.mul")), length);
        }

        // Cut the art file back to its base size and restore the saved index.
        public static void Restore(string client)
        {
            var s = State(client);
            if (s == null) return;
            string art = ClientFiles.FindInFolder(client, "gumpart.mul");
            // If the index is gone, it is recreated at the top of the folder from the saved copy.
            string idx = ClientFiles.FindInFolder(client, "gumpidx.mul") ?? Path.Combine(client, "gumpidx.mul");
            // Truncating to artbase drops exactly the bytes the skin appended.
            using (var fs = new FileStream(art, FileMode.Open, FileAccess.Write, FileShare.Read))
                fs.SetLength(long.Parse(s["artbase"]));
            File.Copy(BaseIdx(client), idx, true);
            Forget(client);
        }

        // Appends the skin's pictures to the art file and points the index at
        // them. Re-picking the same skin does nothing.
        public static void Apply(string client, Skin skin)
        {
            // Read first, because State also discards a record that no longer matches the art
            // file.
            var st = State(client);
            // Choosing the untouched skin, or none, only removes any skin in place.
            if (skin == null || skin.IsDefault) { Restore(client); return; }

            string sid, ssha;
            if (st != null && st.TryGetValue("skin", out sid) && sid == skin.Id
                && st.TryGetValue("sha", out ssha)
                && string.Equals(ssha, skin.Sha256, StringComparison.OrdinalIgnoreCase))
                return;                                        // already in place

            // Fetched before Restore, so a failed download leaves the current skin in place.
            byte[] blob = Fetch(client, skin);
            Restore(client);                  // back to the untouched client first

            string art = ClientFiles.FindInFolder(client, "gumpart.mul");
            string idx = ClientFiles.FindInFolder(client, "gumpidx.mul");
            if (art == null || idx == null)
                throw new FileNotFoundException("gumpart.mul / gumpidx.mul not found. Click Install game first.");

            Directory.CreateDirectory(Dir(client));
            // Remember the intact index before touching anything, and remember
            // where the intact file ends so the skin can be cut off again.
            File.Copy(idx, BaseIdx(client), true);
            long baseLen = new FileInfo(art).Length;
            byte[] index = File.ReadAllBytes(idx);

            try
            {
                using (var fs = new FileStream(art, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var r = new BinaryReader(new MemoryStream(blob)))
                {
                    // Blob layout: the magic, an int32 count, then per entry an int32 index entry,
                    // uint16 width, uint16 height, int32 length and the pixel bytes. All values
                    // are little-endian, as BinaryReader reads them.
                    if (Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) != Magic)
                        throw new InvalidDataException("The skin " + skin.Label + " is damaged.");
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        int entry = r.ReadInt32();
                        ushort w = r.ReadUInt16(), h = r.ReadUInt16();
                        int plen = r.ReadInt32();
                        byte[] payload = r.ReadBytes(plen);
                        // Each index entry is 12 bytes, so entry 10 needs bytes 120-131 and an
                        // index of at least 132 bytes. A short payload means the blob ended early.
                        if (entry < 0 || (entry + 1) * 12 > index.Length || payload.Length != plen)
                            throw new InvalidDataException("The skin " + skin.Label + " is damaged.");
                        // The picture's offset in the art file becomes the entry's 32-bit lookup
                        // offset.
                        long at = fs.Position;
                        fs.Write(payload, 0, plen);
                        BitConverter.GetBytes((int)at).CopyTo(index, entry * 12);
                        BitConverter.GetBytes(plen).CopyTo(index, entry * 12 + 4);
                        // The third field packs width into the high 16 bits and height into the
                        // low 16, so 44x20 gives 0x002C0014.
                        BitConverter.GetBytes((w << 16) | h).CopyTo(index, entry * 12 + 8);
                    }
                }
                // The index is written only after every picture is appended, so a damaged blob
                // never leaves a half-patched index.
                File.WriteAllBytes(idx, index);
            }
            catch
            {
                // Leave the client unmodified on any failure.
                using (var fs = new FileStream(art, FileMode.Open, FileAccess.Write, FileShare.Read))
                    fs.SetLength(baseLen);
                File.Copy(BaseIdx(client), idx, true);
                Forget(client);
                throw;
            }

            // The record is written last. Its artfull length lets State notice when the art file
            // has been replaced since.
            File.WriteAllLines(StatePath(client), new[]
            {
                "skin=" + skin.Id, "sha=" + skin.Sha256,
                "artbase=" + baseLen, "artfull=" + new FileInfo(art).Length
            });
        }

        // The skin exactly as published, cached and checksummed. A file whose
        // checksum matched is never downloaded again.
        static byte[] Fetch(string client, Skin skin)
        {
            string cached = Path.Combine(Dir(client), skin.Id + ".skin");
            // The cached copy is used only when both its size and its checksum match. Otherwise it
            // is downloaded again.
            if (File.Exists(cached))
            {
                byte[] b = File.ReadAllBytes(cached);
                using (var ms = new MemoryStream(b))
                    if (b.Length == skin.Size && string.Equals(ClientFiles.Hash(ms), skin.Sha256,
                                                               StringComparison.OrdinalIgnoreCase))
                        return b;
            }
            Directory.CreateDirectory(Dir(client));
            // Downloaded under a temporary name, so a failed or rejected download never replaces a
            // good cached copy.
            string tmp = cached + ".jaltario-new";
            try
            {
                Updater.DownloadGz(Installer.Bucket + "skins/" + skin.File, tmp,
                                   skin.Label, skin.Size, skin.Sha256, null);
                File.Copy(tmp, cached, true);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            return File.ReadAllBytes(cached);
        }

        // A read-only view of the first n bytes of a file, so the client's own
        // code only ever sees its normal art file.
        sealed class LimitedStream : Stream
        {
            readonly Stream inner;
            readonly long limit;
            long pos;
            public LimitedStream(Stream inner, long limit) { this.inner = inner; this.limit = limit; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (pos >= limit) return 0;
                // The count is capped at what remains before the limit. With limit 100, pos 90 and
                // count 4096, at most 10 bytes are read.
                int n = inner.Read(buffer, offset, (int)Math.Min(count, limit - pos));
                pos += n;
                return n;
            }
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
            // Forward-only: seeking or setting the position is refused.
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            /// <summary>
            /// Reports the limit, not the real length of the file.
            /// </summary>
            public override long Length { get { return limit; } }
            public override long Position { get { return pos; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
