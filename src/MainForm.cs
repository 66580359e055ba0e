/*
 * Shows the client folder, a table of the client files and their states, and controls that
 * install, update, start and skin the game. Each button goes through Act, which marks the form
 * busy, runs the work on a thread-pool task and then calls CheckNow. CheckNow gathers install
 * state, folder, checked file list and skins off the UI thread, then stores them in fields on the
 * UI thread. Sync derives every control's Enabled flag from those fields. OnPaint draws the window
 * from the same fields, and background work only touches status, per-file Progress and repaints
 * through Report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaTor
{
    // The window: the client folder and its files, and the buttons that install, update, start
    // and skin the game. Everything slow runs off the UI thread; the list is checked again after
    // every action.
    sealed class MainForm : Form
    {
        // Made absolute so the game starts from the same folder whatever the working folder. Mono
        // turns each backslash into a slash when it starts a program, so there the root is read
        // that way too (C:/Jaltario under the working folder), or Play could not find the game.
        static readonly string Root = Path.GetFullPath(Type.GetType("Mono.Runtime") != null
            ? Installer.DefaultRoot.Replace('\\', '/') : Installer.DefaultRoot);

        /// <summary>
        /// Gold is for the title, headings, button captions and snapshot borders, Text1 for main
        /// text and the form's ForeColor, and Dim for descriptions and the list source line.
        /// </summary>
        static readonly Color Gold = Color.FromArgb(222, 184, 110);
        static readonly Color Text1 = Color.FromArgb(232, 224, 208);
        static readonly Color Dim = Color.FromArgb(160, 150, 132);

        /// <summary>
        /// The fonts are created once and kept for the form's lifetime, because OnPaint reuses them
        /// on every repaint.
        /// </summary>
        readonly Font titleFont = Theme.Title(26f), headingFont = Theme.Heading(11f), bodyFont = Theme.Body(10.5f);
        /// <summary>
        /// All three buttons start disabled in AddButton and only become usable after the first
        /// CheckNow runs Sync.
        /// </summary>
        readonly Button install, update, play;
        readonly ComboBox skin;

        /// <summary>
        /// CheckNow replaces the list as a whole. During an update the background work sets each
        /// entry's Progress, and OnPaint reads it.
        /// </summary>
        List<ClientFile> files = new List<ClientFile>();
        List<Skin> skins = new List<Skin>();
        /// <summary>
        /// The starting status is shown until the first check; CheckNow clears any status that
        /// begins with "Checking". Act clears error at the start of each action.
        /// </summary>
        string folder, status = "Checking the client files...", error;
        /// <summary>
        /// busy disables every control while work runs. filling makes the skin handler ignore the
        /// selection change that CheckNow causes when it refills the box.
        /// </summary>
        bool installed, busy, filling;

        public MainForm()
        {
            Text = "Jaltario";
            ClientSize = new Size(800, 690);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(30, 26, 22);
            ForeColor = Text1;

            // The install reapplies the saved skin afterwards. A progress report of text "x" and
            // 40 shows the status "x - 40%".
            install = AddButton("Install game", 24, (s, e) => Act("Installing the game...",
                () => Installer.Install(Root, (t, p) => Report(t + " - " + p + "%")), true));
            update = AddButton("Update", 184, (s, e) =>
            {
                // The folder is captured on the UI thread at click time, so the background work
                // does not read the field from another thread.
                string into = folder;
                // The work list is computed from the files as last checked; its count goes into
                // the status text.
                var work = Updater.Work(files);
                Act("Updating " + work.Count + " file(s)...", () =>
                {
                    // Each progress report sets that file's Progress, which OnPaint shows as a
                    // percent. It passes null so the status text stays.
                    string backup = Updater.Apply(into, work, (f, p) => { f.Progress = p; Report(null); });
                    // Resetting Progress to -1 makes OnPaint show the file's State again instead
                    // of a percent.
                    work.ForEach(f => f.Progress = -1);
                    // This replaces the status, so Act's comparison with its starting text fails
                    // and the backup message stays on screen after the recheck.
                    if (Directory.Exists(backup)) status = "Done. The replaced files are in " + backup;
                }, true);
            });
            // Starting the game changes no client files, so the skin is not reapplied.
            play = AddButton("Play", 344, (s, e) => Act("Starting the game...", () => Installer.Play(Root), false));

            skin = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = bodyFont,
                                  Bounds = new Rectangle(24, 640, 180, 28), Cursor = Theme.Hand,
                                  BackColor = Color.FromArgb(50, 42, 34), ForeColor = Text1 };
            // The choice is saved before it is applied, so a later install or update reapplies
            // this skin through Act.
            skin.SelectedIndexChanged += (s, e) =>
            {
                var pick = skin.SelectedItem as Skin;
                if (filling || pick == null) return;
                string into = folder;
                Act("Applying the skin " + pick.Label + "...",
                    () => { Skins.SaveChoice(into, pick.Id); Skins.Apply(into, pick); }, false);
            };
            Controls.Add(skin);

            // The first check runs once the window is visible, so the "Checking" status is painted
            // while it works.
            Shown += async (s, e) => await CheckNow();
        }

        Button AddButton(string caption, int x, EventHandler click)
        {
            // The buttons sit in one row at y 590, 144 wide. The x values 24, 184 and 344 leave a
            // 16-pixel gap between them.
            var b = new Button { Text = caption, Bounds = new Rectangle(x, 590, 144, 36), Font = headingFont,
                                 FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(74, 52, 32),
                                 ForeColor = Gold, Cursor = Theme.Hand, Enabled = false };
            b.Click += click;
            Controls.Add(b);
            return b;
        }

        // Progress from a background thread: a new status text (or null to keep it), then a repaint.
        void Report(string text)
        {
            if (text != null) status = text;
            // Report is called from worker threads, so the repaint is queued onto the UI thread
            // with BeginInvoke, which does not wait for it.
            BeginInvoke((Action)Invalidate);
        }

        static string FindFolder(bool isInstalled)
        {
            // An installed game uses the client folder under Root; otherwise the folder comes from
            // detection and may be null.
            return isInstalled ? Installer.ClientDir(Root) : ClientFiles.DetectClientFolder();
        }

        // Runs an action in the background, shows its error if it fails, then checks again.
        async void Act(string what, Action work, bool reapplySkin)
        {
            // Setting busy and calling Sync disables every control, so no second action can start
            // while this one runs.
            busy = true;
            error = null;
            status = what;
            Sync();
            try
            {
                // An exception thrown by the work resurfaces at this await and is caught below,
                // where its message becomes the red error text.
                await Task.Run(() =>
                {
                    work();
                    if (!reapplySkin) return;
                    // Updater.Apply takes a skin off when it replaces the art files: put the saved one back.
                    string into = FindFolder(Installer.IsInstalled(Root));
                    if (into == null) return;
                    string id = Skins.Chosen(into);
                    // skins is the list loaded by the last CheckNow. The default skin is never
                    // applied here.
                    var chosen = skins.FirstOrDefault(x => x.Id == id);
                    if (chosen != null && !chosen.IsDefault) Skins.Apply(into, chosen);
                });
                // The status is cleared only if the work left the starting text in place, so a
                // message set during the work survives.
                if (status == what) status = null;
            }
            catch (Exception ex) { error = ex.Message; }
            // CheckNow runs after success and failure alike, and it is what sets busy back to
            // false.
            await CheckNow();
        }

        async Task CheckNow()
        {
            busy = true;
            Sync();
            try
            {
                // The results go into locals inside the task and are copied to the fields only
                // after the await, on the UI thread where painting also runs.
                string found = null;
                bool isInstalled = false;
                List<ClientFile> list = null;
                List<Skin> offered = null;
                await Task.Run(() =>
                {
                    isInstalled = Installer.IsInstalled(Root);
                    found = FindFolder(isInstalled);
                    list = ClientFiles.Build();
                    // Files are checked only when a folder was found; otherwise OnPaint shows "-"
                    // for each state.
                    if (found != null) foreach (var f in list) ClientFiles.Check(found, f);
                    offered = Skins.Load();
                });
                folder = found;
                installed = isInstalled;
                files = list;
                skins = offered;

                // Refilling the box and setting SelectedItem raise SelectedIndexChanged; with
                // filling set, the handler returns instead of reapplying a skin.
                filling = true;
                skin.Items.Clear();
                skin.Items.AddRange(skins.ToArray());
                string chosen = folder == null ? Skins.DefaultId : Skins.Chosen(folder);
                // With no client folder the default id is used. If the saved id matches no loaded
                // skin, the first skin is selected.
                skin.SelectedItem = skins.FirstOrDefault(x => x.Id == chosen) ?? skins.FirstOrDefault();
                filling = false;
            }
            catch (Exception ex) { error = ex.Message; }
            // This clears only the initial "Checking..." text; an error or other status stays.
            if (status != null && status.StartsWith("Checking")) status = null;
            busy = false;
            Sync();
        }

        void Sync()
        {
            install.Enabled = !busy && !installed;
            // Update is enabled only when a folder is known and at least one file needs work. The
            // work list is recomputed on each Sync.
            update.Enabled = !busy && folder != null && Updater.Work(files).Count > 0;
            play.Enabled = !busy && installed;
            skin.Enabled = !busy && folder != null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using (var gold = new SolidBrush(Gold))
            using (var text = new SolidBrush(Text1))
            using (var dim = new SolidBrush(Dim))
            {
                g.DrawString("Jaltario", titleFont, gold, 22, 12);
                g.DrawString("Client folder", headingFont, gold, 24, 70);
                g.DrawString(folder ?? "No client was found. Click Install game.", bodyFont, text, 160, 71);
                // Any Source other than "server" is shown as the built-in list.
                string source = "File list: " + (ClientFiles.Source == "server" ? "from the server" : "built in");
                if (ClientFiles.NewerUpdater != null)
                    source += "    A newer updater (" + ClientFiles.NewerUpdater + ") is out.";
                g.DrawString(source, bodyFont, dim, 24, 96);

                int y = 126;
                g.DrawString("File", headingFont, gold, 24, y);
                g.DrawString("Description", headingFont, gold, 170, y);
                g.DrawString("State", headingFont, gold, 660, y);
                // Rows are 22 pixels apart, starting at y 148. With three files the last row is
                // drawn at y 192.
                foreach (var f in files)
                {
                    y += 22;
                    g.DrawString(f.Name, bodyFont, text, 24, y);
                    g.DrawString(f.Description, bodyFont, dim, new RectangleF(170, y, 480, 22));
                    // A running download shows "40%", an unknown folder shows "-", and otherwise
                    // the state name is shown. The colour is green for Ok, orange for Different
                    // and red for any other state; plain text is used while downloading or without
                    // a folder.
                    string state = f.Progress >= 0 ? f.Progress + "%" : folder == null ? "-" : f.State.ToString();
                    using (var b = new SolidBrush(f.Progress >= 0 || folder == null ? Text1
                        : f.State == FileState.Ok ? Color.FromArgb(130, 200, 120)
                        : f.State == FileState.Different ? Color.FromArgb(230, 160, 70) : Color.FromArgb(230, 90, 80)))
                        g.DrawString(state, bodyFont, b, 660, y);
                }

                var chosen = skin.SelectedItem as Skin;
                if (chosen != null) g.DrawString(chosen.Description, bodyFont, dim, 216, 644);
                // An error takes precedence over the status; both use the same box beside the
                // buttons.
                if (error != null)
                    using (var red = new SolidBrush(Color.FromArgb(240, 110, 100)))
                        g.DrawString(error, bodyFont, red, new RectangleF(504, 586, 280, 44));
                else if (status != null) g.DrawString(status, bodyFont, text, new RectangleF(504, 586, 280, 44));
            }
        }

        // Mono's DrawToBitmap draws none of the child controls: paint them in their places.
        public void PaintButtonsForSnapshot(Graphics g)
        {
            // This runs over every child control, including the skin box. Each is drawn as a
            // filled rectangle with a gold border and its Text centred, greyed when disabled.
            foreach (Control c in Controls)
            {
                using (var back = new SolidBrush(c.BackColor))
                using (var fore = new SolidBrush(c.Enabled ? c.ForeColor : Color.Gray))
                using (var pen = new Pen(Gold))
                using (var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.FillRectangle(back, c.Bounds);
                    g.DrawRectangle(pen, c.Bounds);
                    g.DrawString(c.Text, c.Font, fore, c.Bounds, centre);
                }
            }
        }
    }
}
