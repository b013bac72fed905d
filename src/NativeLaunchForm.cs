/*
 * Windows Forms launcher that binds itself to one installation folder and runs that folder's
 * bundled Python scripts as hidden child processes, either the map editor server or the game. A
 * per-folder named mutex, taken in SelectInstallation and released on close or in
 * ReleaseIdleInstallation, keeps a second launcher off the same folder. SelectInstallation must
 * run first, because every path is built from root. Child output and exit events arrive on
 * background threads and are passed through Post to the UI thread before they touch game, studio
 * or studioUrl. Marker lines on the game's output trigger the focus hand-off, and its exit code
 * decides whether to show the form again, start another action or report an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Revival {
public class Settings {
    public string folder;
    public Settings() {}
}
}

public class NativeLaunchForm : Form {
    private string root;
    private string studioUrl;
    private readonly Action<string> browse;
    /// <summary>
    /// Each field is non-null only while that child is tracked, and is cleared on the UI thread
    /// when the child exits.
    /// </summary>
    private Process game, studio;
    private StreamWriter log;
    private Mutex sessionGate;
    protected enum LaunchAction { Play, Host, Editor, LocalBotTest }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int size);

    /// <summary>
    /// Polls every 40 ms for the client's main window. Once it is visible with class
    /// "UnrealWindow", or after 5000 ms without one, the timer stops and the form hides. A pid of
    /// zero or less, meaning no PID line was parsed, hides the form at once. The supervisor checks
    /// drop hand-offs from an earlier launch.
    /// </summary>
    private void HandOffToGame(Process supervisor, int pid) {
        if (game != supervisor) return;
        if (pid <= 0) { Hide(); return; }
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 40 };
        Stopwatch elapsed = Stopwatch.StartNew();
        timer.Tick += delegate {
            if (IsDisposed || game != supervisor) { timer.Dispose(); return; }
            IntPtr target = IntPtr.Zero;
            // The client may have exited (ArgumentException) or its window may not be readable yet
            // (InvalidOperationException); target stays zero and polling continues.
            try { using (Process child = Process.GetProcessById(pid)) target = child.MainWindowHandle; }
            catch (ArgumentException) {}
            catch (InvalidOperationException) {}
            StringBuilder cls = new StringBuilder(64);
            if (target != IntPtr.Zero && IsWindowVisible(target) && GetClassName(target, cls, cls.Capacity) > 0 && cls.ToString() == "UnrealWindow") {
                // Focus moves to the game only if the launcher still holds it, so another
                // application the user switched to keeps the foreground.
                if (GetForegroundWindow() == Handle) SetForegroundWindow(target);
            } else if (elapsed.ElapsedMilliseconds < 5000) { return; }
            timer.Dispose(); Hide();
        };
        timer.Start();
    }

    protected NativeLaunchForm(Action<string> browser) { browse = browser; }

    /// <summary>
    /// Returns false and keeps the folder while either child is tracked. Otherwise it releases the
    /// mutex and clears root, so SelectInstallation can run again.
    /// </summary>
    protected bool ReleaseIdleInstallation() {
        if (game != null || studio != null) return false;
        if (sessionGate != null) { sessionGate.ReleaseMutex(); sessionGate.Dispose(); sessionGate = null; }
        root = null;
        return true;
    }

    protected void SelectInstallation(string directory) {
        if (sessionGate != null) throw new InvalidOperationException("An installation is already selected.");
        // The full path is what gets hashed, so relative and absolute spellings of one folder give
        // the same mutex name.
        root = Path.GetFullPath(directory);
        foreach (string required in new[] { @"support\runtime\python.exe", @"support\native\demo.py", @"support\map-editor\server.py", @"GameProject\Binaries\Win64\GameProject-Win64-Shipping.exe" }) {
            if (!File.Exists(Path.Combine(root, required))) throw new IOException("Missing installed file: " + required);
        }
        string id;
        // Trimming the trailing separator and lowercasing make "C:\Games\LL\" and "c:\games\ll"
        // hash to the same 64-hex-digit id.
        using (SHA256 sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant()))).Replace("-", "");
        bool owned;
        // The Local\ prefix scopes the name to the current session. owned is false when another
        // holder already has the name, and the new handle is then discarded.
        Mutex gate = new Mutex(true, @"Local\LaserLeagueNative-" + id, out owned);
        if (!owned) { gate.Dispose(); throw new IOException("The native beta launcher is already open for this folder."); }
        sessionGate = gate;
    }

    /// <summary>
    /// Builds, but does not start, a python.exe process running the script unbuffered (-u), so
    /// output lines arrive as soon as they are printed. Both streams are redirected for async
    /// reading, and EnableRaisingEvents lets Exited fire.
    /// </summary>
    private Process Child(string script, string options) {
        var start = new ProcessStartInfo(Path.Combine(root, "support", "runtime", "python.exe"), "-u \"" + Path.Combine(root, "support", script) + "\"" + options) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables.Remove("LL_NATIVE_AUTOTEST");
        start.EnvironmentVariables.Remove("LL_NATIVE_HIDDEN");
        start.EnvironmentVariables["LL_NATIVE_ROLE_HANDOFF"] = "1";
        return new Process { StartInfo = start, EnableRaisingEvents = true };
    }

    protected bool HasHostEntry { get { return File.Exists(Path.Combine(root, "support", "native", "host_game.py")); } }

    protected void RunAction(LaunchAction action) {
        bool studioRequest = action == LaunchAction.Editor;
        // While the game runs, every action is ignored, including the editor.
        if (game != null) return;
        try {
            if (studioRequest) {
                // A running editor is not started twice; its known URL is reopened instead.
                if (studio != null && !studio.HasExited) {
                    if (studioUrl != null) OpenBrowser(studioUrl);
                    return;
                }
                var editor = Child(@"map-editor\server.py", " --port 0 --no-browser");
                studio = editor;
                studioUrl = null;
                editor.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data == null || !e.Data.StartsWith("Laser League Map Editor: ", StringComparison.Ordinal)) return;
                    Uri target;
                    if (!Uri.TryCreate(e.Data.Substring("Laser League Map Editor: ".Length), UriKind.Absolute, out target) || target.Scheme != "http" || target.Host != "127.0.0.1" || target.AbsolutePath != "/") return;
                    Post(delegate { if (studio == editor) { studioUrl = target.AbsoluteUri; OpenBrowser(studioUrl); } });
                };
                editor.Exited += delegate {
                    Post(delegate { if (studio == editor) { studio = null; studioUrl = null; if (editor.ExitCode != 0) Error("Map Editor could not start."); } editor.Dispose(); });
                };
                StartChild(editor);
            } else {
                string dir = Path.Combine(root, "support", "native", "demo-logs");
                Directory.CreateDirectory(dir);
                // The log is overwritten on each launch, and AutoFlush keeps it current if the
                // launcher ends abruptly.
                log = new StreamWriter(Path.Combine(dir, "launcher.log"), false, Encoding.UTF8) { AutoFlush = true };
                var launch = Child(action == LaunchAction.Host ? @"native\host_game.py" : @"native\demo.py", action == LaunchAction.LocalBotTest ? " --local-bots" : "");
                game = launch;
                // stdout and stderr handlers run on separate threads. This lock is shared with
                // CloseLog, so a line is never written to a disposed writer.
                DataReceivedEventHandler capture = delegate(object sender, DataReceivedEventArgs e) { lock (this) { if (e.Data != null && log != null) log.WriteLine(e.Data); } };
                launch.OutputDataReceived += capture;
                int clientPid = 0;
                launch.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    // clientPid stays 0 if the PID line is missing or unparsable.
                    if (e.Data != null && e.Data.StartsWith("Native client PID: ", StringComparison.Ordinal)) int.TryParse(e.Data.Substring("Native client PID: ".Length), out clientPid);
                    if (e.Data == "Private unified native menu is ready.") Post(delegate { HandOffToGame(launch, clientPid); });
                };
                launch.ErrorDataReceived += capture;
                launch.Exited += delegate {
                    Post(delegate {
                        // The parameterless WaitForExit also waits for the async output handlers
                        // to finish, so the log gets the last lines before CloseLog.
                        launch.WaitForExit();
                        // Exit code 24 from a non-host run switches to Host when host_game.py
                        // exists. Code 25 from a Host run starts LocalBotTest. Any other non-zero
                        // code is reported as an error.
                        bool returnToHost = launch.ExitCode == 24 && action != LaunchAction.Host && HasHostEntry;
                        bool startBots = launch.ExitCode == 25 && action == LaunchAction.Host;
                        bool unexpected = launch.ExitCode != 0 && !returnToHost && !startBots;
                        game = null;
                        launch.Dispose();
                        CloseLog();
                        UseWaitCursor = false;
                        Show();
                        Activate();
                        if (AcceptButton is Button) ((Button)AcceptButton).Focus();
                        if (returnToHost) RunAction(LaunchAction.Host);
                        else if (startBots) RunAction(LaunchAction.LocalBotTest);
                        else if (unexpected) Error("The game stopped unexpectedly. Details are in support\\native\\demo-logs\\launcher.log.");
                    });
                };
                StartChild(launch);
                // The wait cursor stays until the Exited handler clears it.
                UseWaitCursor = true;
            }
        } catch (Exception ex) {
            // Clearing the tracked child here keeps a failed start from blocking later calls
            // through the game != null check.
            if (studioRequest) { if (studio != null) studio.Dispose(); studio = null; studioUrl = null; }
            else { if (game != null) game.Dispose(); game = null; CloseLog(); }
            Error(ex.Message);
        }
    }

    private static void StartChild(Process p) {
        if (!p.Start()) throw new IOException("Could not start the bundled runtime.");
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    private void OpenBrowser(string url) {
        try { browse(url); }
        catch (Exception ex) { Error("Open " + url + " in your browser. " + ex.Message); }
    }

    /// <summary>
    /// Calls are dropped when the form has no handle or is disposed. InvalidOperationException
    /// covers the handle being destroyed between the check and BeginInvoke.
    /// </summary>
    private void Post(MethodInvoker action) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) {} }
    private void CloseLog() { lock (this) if (log != null) { log.Dispose(); log = null; } }
    private void Error(string text) { MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // The editor is killed and given up to 3000 ms to exit. InvalidOperationException covers a
        // process that cannot be queried.
        if (studio != null) { try { if (!studio.HasExited) { studio.Kill(); studio.WaitForExit(3000); } } catch (InvalidOperationException) {} studio.Dispose(); studio = null; }
        CloseLog();
        // Releasing the mutex lets another launcher select this folder.
        if (sessionGate != null) { sessionGate.ReleaseMutex(); sessionGate.Dispose(); }
        base.OnFormClosed(e);
    }
}
