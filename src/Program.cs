/*
 * Main runs the launcher from its command-line arguments. Each headless mode (--play, --skin,
 * --install, --update, --check) is recognised by its first argument, does its work and returns
 * without opening a window. Every mode except --play writes its log or report to the file named by
 * its last argument. Only when no headless mode matches are the theme fonts loaded and the main
 * window shown, either normally or for a single PNG snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace BravaTor
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Enable TLS 1.2 for the downloads.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Headless: start the game.
            if (args.Length >= 2 && args[0] == "--play") { Installer.Play(args[1]); return 0; }

            // Headless: apply a skin and report the art files (writes its result to a file).
            if (args.Length >= 4 && args[0] == "--skin")
            {
                var log = new List<string>();
                try
                {
                    var skins = Skins.Load();
                    log.Add("skins: " + string.Join(", ", skins.Select(s => s.Id)));
                    // args[2] is the skin id. An unknown id throws here, and the catch below
                    // records it as an ERROR line.
                    var pick = skins.FirstOrDefault(s => s.Id == args[2])
                               ?? throw new ArgumentException("no skin " + args[2]);
                    Skins.Apply(args[1], pick);
                    log.Add("applied: " + pick.Id);
                }
                catch (Exception ex) { log.Add("ERROR " + ex.GetType().Name + ": " + ex.Message); }
                // This runs even after a failed apply, so the report always ends with the current
                // state of each catalogue "gump" file that is present in the folder.
                foreach (var f in ClientFiles.Build().Where(f => f.Name.StartsWith("gump")))
                    if (ClientFiles.FindInFolder(args[1], f.Name) != null)
                    { ClientFiles.Check(args[1], f); log.Add(f.Name + "\t" + f.State); }
                File.WriteAllLines(args[3], log);
                return 0;
            }

            if (args.Length >= 3 && args[0] == "--install")
            {
                var log = new List<string>();
                // The progress callback is ignored. The log records whether the folder counts as
                // installed afterwards.
                try { Installer.Install(args[1], (s, p) => { }); log.Add("installed: " + Installer.IsInstalled(args[1])); }
                catch (Exception ex) { log.Add("ERROR " + ex.GetType().Name + ": " + ex.Message); }
                File.WriteAllLines(args[2], log);
                return 0;
            }

            // Headless: perform the whole update in a folder and write a log.
            // --update <folder> <output-file>
            if (args.Length >= 3 && args[0] == "--update")
            {
                var files = ClientFiles.Build();
                // Check fills in each file's State, which Work then uses to pick only the files
                // that are not Ok.
                foreach (var f in files) ClientFiles.Check(args[1], f);
                var log = new List<string> { "download url: " + Updater.BaseUrl };
                // Only percentages that are multiples of 25 are logged. The counting stream
                // reports a value only when it changes, so each step appears at most once, and a
                // step jumped over by one large read is not logged at all.
                try { log.Add("backup: " + Updater.Apply(args[1], Updater.Work(files),
                    (f, p) => { if (p % 25 == 0) log.Add(f.Name + " " + p + "%"); })); }
                catch (Exception ex) { log.Add("ERROR " + ex.GetType().Name + ": " + ex.Message); }

                // The second check shows the state after the update, including files left
                // untouched when an error stopped Apply part-way.
                foreach (var f in files)
                {
                    ClientFiles.Check(args[1], f);
                    log.Add(f.Name + "\t" + f.Kind + "\t" + f.State);
                }
                File.WriteAllLines(args[2], log);
                return 0;
            }

            // Headless: classify the given folder and write a report.
            if (args.Length >= 3 && args[0] == "--check")
            {
                var files = ClientFiles.Build();
                var report = new List<string>();
                foreach (var f in files)
                {
                    ClientFiles.Check(args[1], f);
                    report.Add(f.Name + "\t" + f.Kind + "\t" + f.State);
                }
                // The summary line is inserted ahead of the per-file rows once they have all been
                // built.
                report.Insert(0, "client folder ok: " + ClientFiles.IsClientFolder(args[1])
                                 + "; detected: " + ClientFiles.DetectClientFolder());
                File.WriteAllLines(args[2], report);
                return 0;
            }

            // Fonts are loaded only on the window paths, after every headless mode has returned.
            // They must be loaded before MainForm is created, or the theme falls back to system
            // fonts.
            Theme.Load();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Render the window to an image file, then exit.
            if (args.Length >= 2 && args[0] == "--snapshot")
            {
                var form = new MainForm();
                form.Shown += async (s, e) =>
                {
                    // The capture waits 2.5 seconds after the form is first shown, then draws the
                    // form and paints PaintButtonsForSnapshot's output over it.
                    await System.Threading.Tasks.Task.Delay(2500);
                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                            form.PaintButtonsForSnapshot(g);
                        bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Closing the form ends Application.Run, so Main returns 0 once the image is
                    // saved.
                    form.Close();
                };
                Application.Run(form);
                return 0;
            }

            Application.Run(new MainForm());
            return 0;
        }
    }
}
