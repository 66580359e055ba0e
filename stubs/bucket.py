#!/usr/bin/env python3
"""Stand-in for the shard's download server (Updater.BaseUrl and Installer.Bucket).

python3 stubs/bucket.py PORT makes the server's files from small made-up content in a temporary
folder, prints that folder, and serves it on 127.0.0.1:PORT until it is stopped:
  manifest.txt and <name>.gz          the shard's files (ClientFiles.LoadManifest, Updater.DownloadTo)
  base/manifest.txt and base/<name>.gz the base client (Installer.InstallBase)
  orion/jaltario-orion.zip[.sha256]    the game client, with the stand-in stubs/OrionUO64.cs
  skins/skins.txt and skins/<file>     two interface skins (Skins.Load, Skins.Fetch, Skins.Apply)
"""
import functools, gzip, hashlib, http.server, os, struct, subprocess, sys, tempfile, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def put(root, rel, data):
    path = os.path.join(root, *rel.split("/"))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def listed(root, folder, files, shard):
    """Writes each file gzip-compressed and returns its manifest lines: name, size, sha256, and for
    the shard's files a description; those are served under their lower-case name, as DownloadName asks."""
    lines = []
    for name, data, description in files:
        put(root, folder + (name.lower() if shard else name) + ".gz", gzip.compress(data))
        line = [name, str(len(data)), hashlib.sha256(data).hexdigest()]
        lines.append("\t".join(line + [description] if shard else line))
    return lines


def skin(entries):
    """EVSKIN1, an int32 count, then per picture: int32 index entry, uint16 width and height, int32 length, bytes."""
    out = b"EVSKIN1" + struct.pack("<i", len(entries))
    for entry, w, h, fill in entries:
        pixels = bytes([fill]) * (w * h * 2)
        out += struct.pack("<iHHi", entry, w, h, len(pixels)) + pixels
    return out


def make(root):
    shard = [
        ("map0.mul", b"shard map " * 400, "Map data (must match the server)"),
        ("tiledata.mul", b"shard tiles " * 200, "Tile heights and walls (must match the server)"),
        ("gumpart.mul", bytes(range(256)) * 16, "Gump art: windows and menus"),
        ("gumpidx.mul", struct.pack("<iii", -1, 0, 0) * 64, "Gump art index"),
        ("gump.def", b"# gump replacements\n100 { 200 } 0\n", "Gump replacements"),
    ]
    put(root, "manifest.txt", "\n".join(
        ["#updater 9.9.9", "# stand-in shard files"] + listed(root, "", shard, True)).encode() + b"\n")

    base = [
        ("map0.mul", b"base map " * 300, ""),
        ("tiledata.mul", b"base tiles " * 100, ""),
        ("Music/Digital/intro.mp3", b"base music " * 50, ""),
    ]
    put(root, "base/manifest.txt", ("\n".join(listed(root, "base/", base, False)) + "\n").encode())

    exe = os.path.join(root, "OrionUO64.exe")
    subprocess.run(["mcs", "-nologo", "-out:" + exe, os.path.join(HERE, "OrionUO64.cs")], check=True)
    config = '<config><uo path="__UO_PATH__"/><orion path="__ORION_PATH__"/></config>\n'
    os.makedirs(os.path.join(root, "orion"))
    zpath = os.path.join(root, "orion", "jaltario-orion.zip")
    with zipfile.ZipFile(zpath, "w", zipfile.ZIP_DEFLATED) as z:
        z.write(exe, "OrionUO64.exe")
        z.writestr("Orion.cfg", "FPS=60\n")
        for rel in ("Config/Config.xml", "Config/Profiles.xml", "OA/Config/Default/Options.xml"):
            z.writestr(rel, config)
    os.remove(exe)
    with open(zpath, "rb") as f:
        put(root, "orion/jaltario-orion.zip.sha256", hashlib.sha256(f.read()).hexdigest().encode() + b"\n")

    skins = ["# id, label, file, size, sha256, description"]
    for sid, label, fill, description in (("ember", "Ember", 0x41, "Red-gold frames"),
                                          ("frost", "Frost", 0x7C, "Pale blue frames")):
        data = skin([(3, 4, 2, fill), (10, 8, 8, fill + 1)])
        put(root, "skins/" + sid + ".skin.gz", gzip.compress(data))
        skins.append("\t".join([sid, label, sid + ".skin.gz", str(len(data)),
                                hashlib.sha256(data).hexdigest(), description]))
    put(root, "skins/skins.txt", ("\n".join(skins) + "\n").encode())


def main():
    port = int(sys.argv[1])
    with tempfile.TemporaryDirectory(prefix="bucket-") as root:
        make(root)
        handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
        with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
            print(root, flush=True)
            try:
                server.serve_forever()
            except KeyboardInterrupt:
                pass


if __name__ == "__main__":
    main()
