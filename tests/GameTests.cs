/*
 * Plays the installed test game through MainForm's buttons and checks the outcome in the game's
 * launcher.log. Play publishes a feed, installs into a fresh folder, sets the exit codes the game
 * should use through two environment variables, clicks a button, and waits first for the form to
 * hide, then for it to show again with a given line in the log. The variables are cleared in a
 * finally block so a failing test does not hand its exit codes to the next one.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace Revival.Tests {
    public class GameTests : Launcher {
        string folder = Path.Combine(Temp(), "game");
        string Log() {
            string path = Path.Combine(folder, "support", "native", "demo-logs", "launcher.log");
            if (!File.Exists(path)) return "";
            // The log is opened with FileShare.ReadWrite so it can be read while the game still
            // holds it open for writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(s).ReadToEnd();
        }
        // Installs the stand-in game from the stand-in release server, then plays with the stand-in's exit codes.
        string Play(string button, string clientExit, string hostExit, Action<MainForm> whilePlaying, string ends) {
            // Play always publishes the test game under Stubs as release 1, whatever folder the
            // test uses.
            Feed = Publish(Path.Combine(Stubs, "game"), "native-0.6.0", 1);
            Environment.SetEnvironmentVariable("REVIVAL_STANDIN_CLIENT_EXIT", clientExit);
            Environment.SetEnvironmentVariable("REVIVAL_STANDIN_HOST_EXIT", hostExit);
            try {
                var form = Install(folder);
                Click(form, button);
                Pump(() => !form.Visible);
                whilePlaying(form);
                // Waiting for the visible form and the end line together means the log is complete
                // when it is read; this wait allows 60 seconds against Pump's default of 30.
                Pump(() => form.Visible && Log().Contains(ends), 60);
                form.Close();
                return Log();
            } finally { Environment.SetEnvironmentVariable("REVIVAL_STANDIN_CLIENT_EXIT", null); Environment.SetEnvironmentVariable("REVIVAL_STANDIN_HOST_EXIT", null); }
        }

        [Fact]
        public void LaunchRunsTheClientHidesTheLauncherAndShowsItAgain() => OnUiThread(() => {
            Play("Launch", null, null, form => {
                Assert.Contains("Native client PID: ", Log());
                // Management options are tried while the game runs, and the form must answer with
                // a refusal instead.
                Option(form, "Verify && repair");
                Assert.True(Shows(form, "Close the game or Map Editor to manage this installation."));
            }, "Stand-in client exits with 0.");
            Assert.Empty(Dialogs);
        });

        [Fact]
        public void ExitCode24GoesOnToHosting() => OnUiThread(() => {
            // Client exit code 24 makes the launcher go on to the host, so the run ends with the
            // host's exit line.
            Play("Launch", "24", null, form => {}, "Stand-in host exits with 0.");
            Assert.Empty(Dialogs);
        });

        [Fact]
        public void HostAGameRunsTheHostAnd25StartsALocalBotTest() => OnUiThread(() => {
            // Host exit code 25 leads to a client run with local bots, which the returned log must
            // show.
            Assert.Contains("Stand-in client is playing with local bots.", Play("Host a Game", null, "25", form => Assert.Contains("Stand-in host is playing.", Log()), "Stand-in client exits with 0."));
            Assert.Empty(Dialogs);
        });

        [Fact]
        public void AClientThatCrashesShowsTheError() => OnUiThread(() => {
            Play("Launch", "3", null, form => {}, "Stand-in client exits with 3.");
            Pump(() => Dialogs.Count > 0);
            Assert.StartsWith("The game stopped unexpectedly.", Dialogs[0]);
        });

        [Fact]
        public void MapEditorOpensItsAddressAgainAndEndsWithTheLauncher() => OnUiThread(() => {
            Feed = Publish(Path.Combine(Stubs, "game"), "native-0.6.0", 1);
            var form = Install(folder);
            Click(form, "Map Editor");
            // Browsed gathers the addresses the form asked to open, since Open hands Browsed.Add
            // to MainForm.
            Pump(() => Browsed.Count == 1);
            using (var web = new WebClient()) Assert.Contains("Map Editor", web.DownloadString(Browsed[0]));
            Click(form, "Map Editor");
            Pump(() => Browsed.Count == 2);
            Assert.Equal(Browsed[0], Browsed[1]);
            form.Close();
            // Once the form closes, the editor's address no longer answers, so the download
            // throws.
            using (var web = new WebClient()) Assert.Throws<WebException>(() => web.DownloadString(Browsed[0]));
        });
    }
}
