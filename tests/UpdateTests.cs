/*
 * Checks installs and updates end to end, both through MainForm and by calling Updater directly.
 * Each test copies the test game, publishes it as a feed, and then edits the copy or the feed to
 * build a next release or a broken one. The checks cover a first install, the seed file, removed
 * files, repair against unchanged write times, moving the folder, folder refusals, resumed chunk
 * downloads, undo of a cut-off apply and every release check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace Revival.Tests {
    public class UpdateTests : Launcher {
        /// <summary>
        /// The client is the file the tests change between releases and compare afterwards.
        /// </summary>
        const string Client = "GameProject/Binaries/Win64/GameProject-Win64-Shipping.exe";
        static string At(string root, string path) { return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)); }

        [Fact]
        public void InstallIntoAnEmptyFolderInstallsEveryFileAndSavesTheFolder() => OnUiThread(() => {
            string game = Game(), folder = Path.Combine(Temp(), "game"), data = Temp();
            Feed = Publish(game, "native-0.6.0", 1);
            // As Program starts it: no settings path is handed in, so the form keeps its own under local application data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Config = null;
            var form = Install(folder);
            foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(folder + file.Substring(game.Length)));
            Assert.True(NativeChannel.IsMarked(folder));
            // With Config null the settings land under XDG_DATA_HOME, so the test reads them back
            // from data.
            Assert.Equal(folder, Updater.Json().Deserialize<Settings>(File.ReadAllText(Path.Combine(data, "LaserLeagueRevivalNative", "launcher.json"))).folder);
            form.Close();
        });

        [Fact]
        public void RestartUpdatesTheSavedFolderAndKeepsTheSeedAsThePlayerLeftIt() => OnUiThread(() => {
            string game = Game(), folder = Path.Combine(Temp(), "game");
            // dropped.txt is only in release 1, so release 2 must remove it.
            File.WriteAllText(Path.Combine(game, "dropped.txt"), "only in the first release");
            Feed = Publish(game, "native-0.6.0", 1);
            Install(folder).Close();
            // The seed is changed after install, and since a present seed is skipped, the update
            // must leave it as the player wrote it.
            File.WriteAllText(At(folder, ReleaseServer.SeedPath), "the player's own settings");
            File.Delete(Path.Combine(game, "dropped.txt")); File.WriteAllText(At(game, Client), "the second client");
            Feed = Publish(game, "native-0.7.0", 2);
            // Open is given no folder, so it works from the saved one and must reach Ready with
            // release 2.
            var form = Open();
            Pump(() => Shows(form, "Ready to play."));
            Assert.True(Shows(form, "native-0.7.0"));
            Assert.Equal("the second client", File.ReadAllText(At(folder, Client)));
            Assert.False(File.Exists(Path.Combine(folder, "dropped.txt")));
            Assert.Equal("the player's own settings", File.ReadAllText(At(folder, ReleaseServer.SeedPath)));
            form.Close();
        });

        [Fact]
        public void VerifyAndRepairRestoresAFileChangedByHand() => OnUiThread(() => {
            string folder = Path.Combine(Temp(), "game"), client = At(folder, Client);
            Feed = Publish(Game(), "native-0.6.0", 1);
            var form = Install(folder);
            // Mono sets write times to the microsecond: a whole second is kept exactly when it is set again.
            DateTime written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The repair hashes the client, finds it matching and records this write time for it.
            File.SetLastWriteTimeUtc(client, written);
            Option(form, "Verify && repair");
            Pump(() => Shows(form, "Ready to play."));
            // New content with the same write time and an unchanged entry lets the plain update
            // skip the client.
            File.WriteAllText(client, "changed by hand"); File.SetLastWriteTimeUtc(client, written);
            form.Close();
            // A plain update trusts a file whose write time is unchanged; repair hashes it again.
            form = Open();
            Pump(() => Shows(form, "Ready to play."));
            // The plain update did not hash the client, so the hand change survives until repair.
            Assert.Equal("changed by hand", File.ReadAllText(client));
            Option(form, "Verify && repair");
            Pump(() => Shows(form, "Ready to play."));
            Assert.Equal(File.ReadAllText(At(Path.Combine(Stubs, "game"), Client)), File.ReadAllText(client));
            form.Close();
        });

        [Fact]
        public void ChangeFolderMovesTheLauncherToAnotherFolder() => OnUiThread(() => {
            string other = Path.Combine(Temp(), "other");
            Feed = Publish(Game(), "native-0.6.0", 1);
            var form = Install(Path.Combine(Temp(), "game"));
            Option(form, "Change folder");
            form.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = other;
            Click(form, "Check updates && continue");
            Pump(() => Shows(form, "Ready to play."));
            Assert.True(File.Exists(At(other, Client)));
            Assert.Equal(other, Updater.Json().Deserialize<Settings>(File.ReadAllText(Config)).folder);
            form.Close();
        });

        [Fact]
        public void ClosingIsRefusedWhileAnUpdateRuns() => OnUiThread(() => {
            Feed = Publish(Game(), "native-0.6.0", 1);
            var form = Open(Path.Combine(Temp(), "game"));
            Click(form, "Install && continue");
            // The close is refused while the update runs, so the form stays undisposed and shows
            // why.
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.True(Shows(form, "Please wait for this update to finish."));
            Pump(() => Shows(form, "Ready to play."));
            form.Close();
        });

        [Fact]
        public void RefusedInstallsEndInTheirMessageAndChangeNothing() => OnUiThread(() => {
            string empty = Temp(), others = Temp();
            File.WriteAllText(Path.Combine(others, "notes.txt"), "not a game");
            // The feed is signed by a freshly made key the launcher does not know.
            Feed = Publish(Game(), "native-0.6.0", 1, new RSACryptoServiceProvider(2048).ToXmlString(true));
            foreach (var refusal in new[] { Tuple.Create(empty, "not signed by the Revival team"), Tuple.Create(others, "Choose an empty folder or an existing Native Beta installation."), Tuple.Create(" ", "Choose a game folder first.") }) {
                var form = Open(refusal.Item1);
                Click(form, "Install && continue");
                Pump(() => Shows(form, refusal.Item2));
                form.Close();
            }
            // No refusal may leave a .revival folder, a settings file or any other trace.
            Assert.Empty(Directory.GetFileSystemEntries(empty));
            Assert.Equal(new[] { Path.Combine(others, "notes.txt") }, Directory.GetFileSystemEntries(others));
            Assert.False(File.Exists(Config));
        });

        [Fact]
        public void AnInterruptedDownloadResumesFromKeptChunks() {
            string game = Game(), folder = Temp();
            // 300000 bytes at 64 KiB per chunk make five chunks, the last holding 37856 bytes.
            File.WriteAllBytes(Path.Combine(game, "large.pak"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray());
            string feed = Publish(game, "native-0.6.0", 1), chunks = new Uri(feed + "chunks").LocalPath, kept = Path.Combine(folder, ".revival", "chunks");
            Release release = Updater.Json().Deserialize<Release>(Updater.Json().Deserialize<Envelope>(File.ReadAllText(new Uri(feed + "release.json").LocalPath)).payload);
            // The last chunk of the last file is hidden, so the first run fails only after earlier
            // chunks were cached.
            string last = Path.Combine(chunks, release.files.Last().chunks.Last().hash);
            File.Move(last, last + ".away");
            // Fetching a missing file from a file feed throws a WebException.
            Assert.Throws<WebException>(() => Update(folder, feed));
            File.Move(last + ".away", last);
            // Every chunk fetched before the cut is taken from the feed: the next run must use its own copy.
            foreach (string chunk in Directory.GetFiles(kept)) File.Delete(Path.Combine(chunks, Path.GetFileName(chunk)));
            Assert.NotEmpty(Directory.GetFiles(kept));
            Assert.Equal("native-0.6.0", Update(folder, feed));
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, "large.pak")), File.ReadAllBytes(Path.Combine(folder, "large.pak")));
            // The chunk cache is deleted once the update completes.
            Assert.False(Directory.Exists(kept));
        }

        [Fact]
        public void ACutOffApplyIsUndoneAtTheNextStart() {
            string game = Game(), folder = Temp();
            Update(folder, Publish(game, "native-0.6.0", 1));
            File.WriteAllText(At(game, Client), "the second client"); File.WriteAllText(Path.Combine(game, "zz"), "new file");
            // A folder where the new file must go stops the apply after the client was replaced.
            Directory.CreateDirectory(Path.Combine(folder, "zz"));
            // The apply stops with an IOException at zz, leaving the journal behind and the new
            // client in place.
            Assert.ThrowsAny<IOException>(() => Update(folder, Publish(game, "native-0.7.0", 2)));
            Assert.Equal("the second client", File.ReadAllText(At(folder, Client)));
            // An empty feed makes the fetch fail, but Undo runs before it and brings the first
            // client back.
            Assert.ThrowsAny<WebException>(() => Update(folder, new Uri(Temp() + "/").AbsoluteUri));
            Assert.Equal(File.ReadAllText(At(Path.Combine(Stubs, "game"), Client)), File.ReadAllText(At(folder, Client)));
            Assert.False(File.Exists(Path.Combine(folder, ".revival", "journal.json")));
        }

        [Fact]
        public void ReleasesThatCannotBeTrustedAreRefused() {
            string game = Game(), folder = Temp();
            // Installed at sequence 5, so a release edited to sequence 4 is older and refused.
            Update(folder, Publish(game, "native-0.6.0", 5));
            File.WriteAllText(At(game, Client), "the second client");
            Action<string, Action<Release>> refused = (message, edit) =>
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Update(folder, Publish(game, "native-0.7.0", 6, null, edit))).Message);
            refused("needs a newer launcher", r => r.schema = 2);
            refused("needs a newer launcher", r => r.minLauncher = 7);
            refused("older release", r => r.sequence = 4);
            refused("native-preview update channel", r => r.channel = "stable");
            refused("marker is missing", r => r.files.RemoveAll(e => e.path == NativeChannel.MarkerPath));
            string feed = Publish(game, "native-0.7.0", 6);
            // Zeroing each chunk keeps its length but breaks its hash, so the size test passes and
            // the hash test fails.
            foreach (string chunk in Directory.GetFiles(new Uri(feed + "chunks").LocalPath)) File.WriteAllBytes(chunk, new byte[new FileInfo(chunk).Length]);
            Assert.Contains("damaged", Assert.Throws<InvalidDataException>(() => Update(folder, feed)).Message);
            // The damage is found while staging, so the installed client is still the first one.
            Assert.Equal(File.ReadAllText(At(Path.Combine(Stubs, "game"), Client)), File.ReadAllText(At(folder, Client)));
            string stable = Temp();
            Directory.CreateDirectory(Path.GetDirectoryName(At(stable, Client))); File.WriteAllText(At(stable, Client), "a stable client");
            // A folder that holds a client but no marker is refused with an IOException.
            Assert.Contains("not a Native Preview installation", Assert.Throws<IOException>(() => Update(stable, feed)).Message);
        }
    }
}
