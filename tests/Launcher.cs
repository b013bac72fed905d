/*
 * Gives the UI tests temporary folders, signed feeds and one shared thread to drive MainForm on.
 * OnUiThread queues a test body onto that thread, waits for it, disposes every open form and
 * rethrows any failure. Open and Install build forms whose updater reads the test's Feed, and Pump
 * runs the message loop until a condition holds or time runs out. A timer reads each message box
 * into Dialogs and closes it, and each address the form opens goes into Browsed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Revival.Tests {
    /// <summary>
    /// Drives MainForm as a person does, on a UI thread of its own, against feeds that the stand-in
    /// release server packs into folders.
    /// </summary>
    public abstract class Launcher {
        /// <summary>
        /// Stubs is four folders up from the test binaries.
        /// </summary>
        protected static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        protected static readonly string Key = File.ReadAllText(Path.Combine(Stubs, "private-key.xml"));
        /// <summary>
        /// The public key is the one embedded in MainForm's assembly, so a feed signed with Key
        /// passes the updater's signature check.
        /// </summary>
        protected static readonly string PublicKey = new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream("public-key.xml")).ReadToEnd();
        /// <summary>
        /// Each test instance gets a settings path in a fresh temporary folder; a test may set
        /// Config to null to let the form choose its own.
        /// </summary>
        protected string Feed, Config = Path.Combine(Temp(), "launcher.json");
        protected readonly List<string> Browsed = new List<string>(), Dialogs = new List<string>();

        /// <summary>
        /// A new GUID per call gives every folder a unique name.
        /// </summary>
        protected static string Temp() { string dir = Path.Combine(Path.GetTempPath(), "revival-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
        /// <summary>
        /// Copies the test game to a fresh folder, so a test can change files without touching
        /// Stubs.
        /// </summary>
        protected static string Game() {
            string copy = Temp(), game = Path.Combine(Stubs, "game");
            foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories)) {
                string target = copy + file.Substring(game.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target);
            }
            return copy;
        }
        protected static string Publish(string folder, string version, int sequence, string key = null, Action<Release> edit = null) {
            string feed = Temp();
            foreach (var file in ReleaseServer.Publish(folder, version, sequence, key ?? Key, edit)) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(feed, file.Key))); File.WriteAllBytes(Path.Combine(feed, file.Key), file.Value); }
            // The trailing slash makes the updater resolve release.json and chunks/ inside the
            // feed folder.
            return new Uri(feed + "/").AbsoluteUri;
        }
        protected static string Update(string folder, string feed, bool repair = false) { return new Updater(folder, PublicKey) { Feed = feed }.UpdateToLatest(repair); }

        // Mono's WinForms posts await continuations to the first thread that used it, so every test
        // runs its forms on one UI thread that lives as long as the test run.
        static readonly BlockingCollection<Action> work = StartUi();
        static BlockingCollection<Action> StartUi() {
            var queue = new BlockingCollection<Action>();
            // The consumer is a background thread so it does not keep the process alive after the
            // run.
            Thread thread = new Thread(() => { foreach (Action body in queue.GetConsumingEnumerable()) body(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); return queue;
        }
        protected static void OnUiThread(Action body) {
            Exception error = null; var done = new ManualResetEventSlim();
            // Forms are disposed even when the body throws, so the next test starts with none
            // open.
            work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose(); done.Set(); } });
            done.Wait();
            // The error is rethrown on the test's own thread, with the original kept as the inner
            // exception.
            if (error != null) throw new Exception(error.Message, error);
        }
        protected MainForm Open(string folder = null) {
            // The factory reads Feed when it is called, so a test may change Feed between forms.
            var form = new MainForm(false, (f, k) => new Updater(f, k) { Feed = Feed }, Config, Browsed.Add);
            if (folder != null) form.Controls.OfType<TextBox>().Single().Text = folder;
            // A message box is modal: this timer reads and closes it, so that a test never hangs.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                    // The box's text is read by reflection from a non-public field of its own
                    // type.
                    Dialogs.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)); box.Close();
                }
            };
            // The timer is disposed with the form so its ticks stop when the form closes.
            timer.Start(); form.FormClosed += delegate { timer.Dispose(); };
            form.Show(); return form;
        }
        protected MainForm Install(string folder) {
            var form = Open(folder); Click(form, "Install && continue");
            Pump(() => Shows(form, "Ready to play."));
            return form;
        }
        protected static void Pump(Func<bool> until, int seconds = 30) {
            Stopwatch waited = Stopwatch.StartNew();
            // DoEvents keeps the form's events flowing while waiting; the condition is checked
            // again every 20 milliseconds.
            while (!until() && waited.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            // The condition is tested once more after the loop, and on failure the message joins
            // every visible label's text.
            Assert.True(until(), "Timed out: " + string.Join(" / ", Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<Label>()).Select(l => l.Text)));
        }
        protected static bool Shows(Form form, string text) { return form.Controls.OfType<Label>().Any(l => l.Text.Contains(text)); }
        /// <summary>
        /// Single throws unless exactly one button has the text, so a missing or doubled button
        /// fails the test.
        /// </summary>
        protected static void Click(Form form, string text) { form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); }
        protected static void Option(Form form, string text) { form.Controls.OfType<LinkLabel>().Single().ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick(); }
    }
}
