/*
 * Runs the launcher window, which takes a player from choosing a game folder through an update to
 * a ready screen with play, host and editor buttons. The constructor builds every control and
 * restores the saved folder. Run checks the folder, hands the update to an Updater built by Engine
 * on a worker thread, and then calls Save and ShowReady. The busy and ready flags are shared by
 * Run, SetBusy, the progress callback and the closing handler: a run cannot start while another is
 * in progress, and progress stops painting once the ready screen is up.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Revival {
    public class MainForm : NativeLaunchForm {
        TextBox folder = new TextBox(); Label status = new Label(), version = new Label(); ProgressBar progress = new ProgressBar();
        /// <summary>
        /// configured means a non-blank folder was read from the settings file. ready means the
        /// play screen is showing. repairRequested is passed to UpdateToLatest by the next Run and
        /// is cleared by EditInstallation and ShowReady.
        /// </summary>
        Button update = new Button(), browse = new Button(); bool busy, configured, ready, repairRequested; Button launch = new Button(), host = new Button(), editor = new Button(); Label locationLabel = new Label(); LinkLabel manage = new LinkLabel();
        /// <summary>
        /// Program passes no factory, so in that case Engine builds a plain Updater.
        /// </summary>
        string config, publicKey; Func<string, string, Updater> engineFactory;
        public MainForm(bool preview, Func<string, string, Updater> factory = null, string configOverride = null, Action<string> openBrowser = null) : base(openBrowser ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))) {
            engineFactory = factory;
            // The settings file sits in the same application-data folder as the default game folder.
            config = configOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaserLeagueRevivalNative", "launcher.json");
            // The embedded key is read once and given to every Updater that Engine builds. If the
            // resource is missing, the stream is null and the constructor throws.
            using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("public-key.xml")) using (StreamReader r = new StreamReader(s)) publicKey = r.ReadToEnd();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text = "Laser League Revival - Native Beta"; ClientSize = new Size(650, 420);
            MinimumSize = MaximumSize = Size; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            BackColor = Color.FromArgb(12, 18, 29); ForeColor = Color.FromArgb(231, 237, 245); Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "LASER LEAGUE", Font = new Font("Segoe UI", 25, FontStyle.Bold), AutoSize = true, Location = new Point(28, 24) });
            Controls.Add(new Label { Text = "REVIVAL  /  NATIVE BETA", ForeColor = Color.FromArgb(73, 218, 208), Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(30, 72) });
            version.Text = "Native beta launcher 0.6"; version.SetBounds(32, 112, 580, 24); Controls.Add(version);
            locationLabel.Text = "Game folder"; locationLabel.SetBounds(32, 153, 590, 24); Controls.Add(locationLabel);
            folder.SetBounds(32, 182, 474, 29); folder.BackColor = Color.FromArgb(23, 34, 51); folder.ForeColor = ForeColor; folder.BorderStyle = BorderStyle.FixedSingle; Controls.Add(folder);
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaserLeagueRevivalNative", "game");
            // Preview mode skips the saved settings, so it always shows the default folder. Any
            // read or parse failure is swallowed, which leaves the default path and configured
            // false. A blank saved folder also leaves configured false.
            if (!preview && File.Exists(config)) try { folder.Text = Updater.Json().Deserialize<Settings>(File.ReadAllText(config)).folder; configured = !string.IsNullOrWhiteSpace(folder.Text); } catch {}
            browse.Text = "Browse…";
            browse.SetBounds(519, 180, 99, 32); Style(browse, Color.FromArgb(42, 62, 80));
            browse.Click += delegate {
                using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Select an empty folder or an existing Native Beta installation.", SelectedPath = folder.Text })
                    if (d.ShowDialog() == DialogResult.OK) folder.Text = d.SelectedPath;
            }; Controls.Add(browse);
            status.SetBounds(32, 232, 586, 58); status.Text = "Choose a game folder for first-time setup. Future launches update automatically."; Controls.Add(status);
            progress.SetBounds(32, 298, 586, 13); Controls.Add(progress);
            update.Text = "Install && continue"; update.SetBounds(32, 331, 586, 44); Style(update, Color.FromArgb(24, 101, 110));
            update.Click += async delegate { await Run(); }; Controls.Add(update);
            // launch, host and editor start hidden in the same area as the setup controls.
            // ShowReady and EditInstallation switch between the two layouts.
            launch.Text = "Launch"; launch.SetBounds(32, 203, 586, 67); Style(launch, Color.Turquoise); launch.ForeColor = BackColor; launch.Font = new Font(Font.FontFamily, 17, FontStyle.Bold);
            launch.Click += delegate { RunAction(LaunchAction.Play); }; launch.Visible = false; Controls.Add(launch);
            host.Text = "Host a Game"; host.SetBounds(32, 282, 287, 45); Style(host, Color.FromArgb(42, 62, 80));
            host.Click += delegate { RunAction(LaunchAction.Host); }; host.Visible = false; Controls.Add(host);
            editor.Text = "Map Editor"; editor.SetBounds(32, 282, 586, 45); Style(editor, Color.FromArgb(42, 62, 80));
            editor.Click += delegate { RunAction(LaunchAction.Editor); }; editor.Visible = false; Controls.Add(editor);
            manage.Text = "Installation options"; manage.AutoSize = true; manage.Location = new Point(32, 349); manage.LinkColor = Color.FromArgb(150, 200, 208); manage.Visible = false; Controls.Add(manage);
            ContextMenuStrip options = new ContextMenuStrip(); manage.ContextMenuStrip = options;
            // EditInstallation clears repairRequested, so the flag must be set after it returns
            // for Run to pass true to UpdateToLatest.
            options.Items.Add("Verify && repair", null, async delegate { if (EditInstallation()) { repairRequested = true; await Run(); } });
            options.Items.Add("Change folder", null, delegate { if (EditInstallation()) folder.Focus(); });
            manage.LinkClicked += delegate { options.Show(manage, 0, manage.Height); };
            FormClosed += delegate { options.Dispose(); };
            // Closing is cancelled while Run is busy, so the window stays open until the update
            // finishes.
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; status.Text = "Please wait for this update to finish. Downloads can be resumed after an interruption."; } };
            // Once the window first appears, a saved folder that still exists is updated at once,
            // so later launches go straight to the ready screen. If the saved folder is gone, the
            // setup screen stays up with a warning.
            if (!preview) Shown += async delegate { update.Focus(); if (configured && Directory.Exists(folder.Text)) await Run(); else if (configured) status.Text = "Your saved game folder is missing. Choose a folder, then select Install & continue."; };
        }
        void Style(Button b, Color c) { b.BackColor = c; b.ForeColor = ForeColor; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Cursor = Cursors.Hand; }
        /// <summary>
        /// Puts the form back into the setup layout so the folder can be changed or repaired. It
        /// does nothing and returns false when ReleaseIdleInstallation returns false.
        /// </summary>
        bool EditInstallation() {
            if (!ReleaseIdleInstallation()) {
                status.Text = "Close the game or Map Editor to manage this installation.";
                return false;
            }
            ready = false; repairRequested = false;
            launch.Visible = host.Visible = editor.Visible = manage.Visible = false;
            folder.Visible = browse.Visible = locationLabel.Visible = progress.Visible = update.Visible = true;
            progress.Value = 0; status.SetBounds(32, 232, 586, 58); status.Text = "Choose the game folder to use.";
            update.Text = "Check updates && continue";
            AcceptButton = update;
            return true;
        }
        void ShowError(Exception e) { status.ForeColor = Color.FromArgb(255, 135, 145); status.Text = e.Message; }
        /// <summary>
        /// Report may be called from the worker thread, so each report is posted to the UI thread
        /// with BeginInvoke. Reports that arrive after ready is set are dropped, so they cannot
        /// overwrite the ready screen. The percentage is clamped: 130 shows as 100 and -5 shows as
        /// 0.
        /// </summary>
        Updater Engine() { Updater u = engineFactory == null ? new Updater(folder.Text, publicKey) : engineFactory(folder.Text, publicKey); u.Report = (m, p) => BeginInvoke(new Action(() => { if (ready) return; status.ForeColor = ForeColor; status.Text = m; progress.Value = Math.Max(0, Math.Min(100, p)); })); return u; }
        void SetBusy(bool b) {
            // The install button stays hidden after a successful run, because ready is already
            // true when the finally block of Run calls this.
            busy = b; update.Enabled = browse.Enabled = folder.Enabled = !b; update.Visible = !b && !ready;
        }
        async Task Run() {
            // Stops a second click or the Shown handler from starting an overlapping update, and
            // stops an update while the ready screen is up.
            if (busy || ready) return;
            SetBusy(true);
            try {
                if (string.IsNullOrWhiteSpace(folder.Text)) throw new IOException("Choose a game folder first.");
                string root = Path.GetFullPath(folder.Text);
                string drive = Path.GetPathRoot(root).TrimEnd('\\');
                // Rejects a drive root. For C:\ both sides become C: and match. For C:\Games the
                // check compares C: with C:\Games, so it passes.
                if (drive == root.TrimEnd('\\')) throw new IOException("Choose a game folder, not a drive root.");
                // A non-empty folder is accepted only if it already holds the game executable, a
                // .revival folder or the channel marker; any other non-empty folder is refused.
                if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0)
                    if (!File.Exists(Path.Combine(root, "GameProject", "Binaries", "Win64", "GameProject-Win64-Shipping.exe")) && !Directory.Exists(Path.Combine(root, ".revival")) && !NativeChannel.IsMarked(root)) throw new IOException("Choose an empty folder or an existing Native Beta installation.");
                status.ForeColor = ForeColor; status.Text = "Checking for updates...";
                Updater u = Engine();
                // The update runs on a thread pool thread so the window keeps responding. The
                // version string it returns is shown in the version label.
                string v = await Task.Run(() => u.UpdateToLatest(repairRequested));
                // Settings are saved only after a successful update, so a failed first setup
                // leaves any earlier saved folder in place.
                version.Text = "Client: " + v + "  |  Native beta launcher 0.6"; Save();
                ShowReady(root);
            } catch (Exception e) {
                // Any failure, including a failed Save, leaves the setup controls visible with a
                // retry caption and the message shown in red.
                Show(); update.Text = "Retry update check"; ShowError(e);
            } finally { SetBusy(false); }
        }
        /// <summary>
        /// Stores the full path, so a relative entry is resolved against the current directory at
        /// the time of saving.
        /// </summary>
        void Save() { Directory.CreateDirectory(Path.GetDirectoryName(config)); File.WriteAllText(config, Updater.Json().Serialize(new Settings { folder = Path.GetFullPath(folder.Text) })); }
        void ShowReady(string root) {
            SelectInstallation(root);
            ready = true; repairRequested = false;
            folder.Visible = browse.Visible = progress.Visible = update.Visible = locationLabel.Visible = false;
            status.SetBounds(32, 152, 586, 42);
            status.Text = "Ready to play.";
            host.Visible = HasHostEntry;
            // Without a host entry, the editor button widens to fill the whole row instead of
            // sharing it with the host button.
            if (HasHostEntry) editor.SetBounds(331, 282, 287, 45); else editor.SetBounds(32, 282, 586, 45);
            launch.Visible = editor.Visible = manage.Visible = true;
            AcceptButton = launch; launch.Focus();
        }
    }
}
