// Stand-in for the game client, OrionUO64.exe, that Installer.Play starts. It is no client:
// it writes its working folder and its arguments to started.txt beside itself, and ends.
using System;
using System.IO;

static class OrionUO64
{
    static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"),
                           new[] { Environment.CurrentDirectory, string.Join(" ", args) });
    }
}
