/*
 * Brings a game folder up to the release that a signed feed offers, and rolls back an apply that
 * was cut off. UpdateToLatest first undoes any journal left by an earlier run, then fetches
 * release.json, checks its RSA signature over the payload, and compares the release with the
 * manifest kept in .revival/verified.json. Files that differ are rebuilt from gzip chunks into
 * .revival/staged, with each chunk cached in .revival/chunks, and the folder is touched only after
 * every staged file matches its hash. The apply writes a journal, moves replaced files into
 * .revival/backup, moves staged files in, then deletes the journal and saves the new manifest and
 * write times.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Revival {
    public class Updater {
        // Schema is the release format this launcher reads; LauncherNumber is the 6 of "Native beta
        // launcher 0.6", the number a release's minLauncher is compared with.
        const int Schema = 1, LauncherNumber = 6;
        /// <summary>
        /// root is the full path of the game folder; state is the .revival folder inside it, which
        /// holds the journal, the verified record, staged files, the chunk cache and the backup.
        /// </summary>
        readonly string root, state, publicKey;
        // The feed is an App.config setting; a test points an Updater at a feed of its own.
        internal string Feed = ConfigurationManager.AppSettings["feed"];
        /// <summary>
        /// Report receives a status text and a percent from 0 to 100; the empty default lets the
        /// updater run with no listener.
        /// </summary>
        public Action<string, int> Report = delegate {};
        public Updater(string folder, string publicKey) { root = Path.GetFullPath(folder); state = Path.Combine(root, ".revival"); this.publicKey = publicKey; }
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }
        /// <summary>
        /// BitConverter gives dash-joined pairs such as "AB-0F"; dropping the dashes and lowering
        /// gives "ab0f", the form that release hashes are compared in.
        /// </summary>
        static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The size is tested first, so a file of the wrong length is rejected without being read
        /// and hashed.
        /// </summary>
        static bool Matches(string path, string hash, long size) {
            if (new FileInfo(path).Length != size) return false;
            using (SHA256 sha = SHA256.Create()) using (Stream s = File.OpenRead(path)) return Hex(sha.ComputeHash(s)) == hash;
        }
        /// <summary>
        /// Release paths use forward slashes; they are switched to the platform separator and
        /// joined under dir, so "a/b.pak" under root becomes root\a\b.pak on Windows.
        /// </summary>
        string Local(string dir, string path) { return Path.Combine(dir, path.Replace('/', Path.DirectorySeparatorChar)); }
        /// <summary>
        /// A missing state file reads as null, which callers take as no journal or no verified
        /// record.
        /// </summary>
        T Read<T>(string name) where T : class { string path = Path.Combine(state, name); return File.Exists(path) ? Json().Deserialize<T>(File.ReadAllText(path)) : null; }
        /// <summary>
        /// path is resolved against Feed as a relative URI, so Feed needs a trailing slash for
        /// "release.json" to land inside the feed rather than replace its last segment.
        /// </summary>
        byte[] Fetch(string path) { using (WebClient web = new WebClient()) return web.DownloadData(new Uri(new Uri(Feed), path)); }

        public string UpdateToLatest(bool repair) {
            // Undo runs first, so a half-applied earlier update is rolled back before the folder
            // is compared with any new release.
            Undo();
            Envelope envelope = Json().Deserialize<Envelope>(Encoding.UTF8.GetString(Fetch("release.json")));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(publicKey);
                // The signature covers the exact payload string, so the release is parsed from
                // that string only after this check, and the same string is later saved as the
                // verified manifest.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.payload), "SHA256", Convert.FromBase64String(envelope.signature)))
                    throw new InvalidDataException("The update is not signed by the Revival team and was refused.");
            }
            Release release = Json().Deserialize<Release>(envelope.payload);
            VerifiedAssets verified = Read<VerifiedAssets>("verified.json") ?? new VerifiedAssets();
            // With no verified record, the installed release has no files and its default
            // sequence, so every present file is hashed and the sequence check compares against
            // that default.
            Release installed = verified.manifest == null ? new Release { files = new List<Entry>() } : Json().Deserialize<Release>(verified.manifest);
            // Only schema 1 is read, and minLauncher may be at most 6; a release asking for 7 is
            // refused.
            if (release.schema != Schema || release.minLauncher > LauncherNumber) throw new InvalidDataException("This update needs a newer launcher.");
            // An equal sequence passes, so the same release can be checked again for repair; only
            // a lower one is refused.
            if (release.sequence < installed.sequence) throw new InvalidDataException("The update feed offers an older release than the one installed.");
            NativeChannel.ValidateRelease(release);
            NativeChannel.Claim(root);
            Directory.CreateDirectory(Path.Combine(state, "chunks"));
            Directory.CreateDirectory(Path.Combine(state, "staged"));
            // before maps each previously verified path to its entry; ToDictionary throws if the
            // manifest lists a path twice.
            Dictionary<string, Entry> before = installed.files.ToDictionary(e => e.path);
            List<Entry> changed = new List<Entry>(); int verifying = 0;
            foreach (Entry e in release.files) {
                // The percent counts entries, not bytes: with 4 files the reports are 0, 25, 50
                // and 75.
                Report("Verifying game files...", verifying++ * 100 / release.files.Count);
                string path = Local(root, e.path); Entry old; long stamp;
                // A missing file goes to changed whether it is a seed or not, which is how a seed
                // gets installed once.
                if (File.Exists(path)) {
                    // A seed is the player's own file once installed, so it is never replaced.
                    if (e.seed) continue;
                    long time = File.GetLastWriteTimeUtc(path).Ticks;
                    // Without repair, a file untouched since it was verified is not hashed again
                    // while its entry is unchanged.
                    if (!repair && verified.timestamps.TryGetValue(e.path, out stamp) && stamp == time && before.TryGetValue(e.path, out old) && old.hash == e.hash && old.size == e.size) continue;
                    // A hash match records the current write time, which lets the next plain
                    // update skip this file.
                    if (Matches(path, e.hash, e.size)) { verified.timestamps[e.path] = time; continue; }
                }
                changed.Add(e);
            }
            // existed is taken now, before any move, so the journal tells Undo which paths have a
            // backup to restore and which only need deleting.
            List<Change> changes = changed.Select(e => new Change { path = e.path, existed = File.Exists(Local(root, e.path)) }).ToList();
            // A path in the old manifest but absent from the new one is listed as existing and
            // removed: the apply moves it to backup and puts nothing in its place.
            changes.AddRange(before.Keys.Where(p => !release.files.Any(e => e.path == p) && File.Exists(Local(root, p))).Select(p => new Change { path = p, existed = true, remove = true }));
            // total is at least 1, so the percent never divides by zero when nothing changed or
            // every changed file is empty.
            long total = Math.Max(1, changed.Sum(e => e.size)), fetched = 0;
            for (int i = 0; i < changed.Count; i++) {
                // Each staged file is named by its index in changed, which the apply loop uses
                // again to find it.
                string staged = Path.Combine(state, "staged", i.ToString());
                using (FileStream output = File.Create(staged))
                    foreach (Chunk c in changed[i].chunks ?? new List<Chunk>()) {
                        Report("Downloading " + changed[i].path + "...", (int)(fetched * 100 / total));
                        // fetched counts unpacked bytes, the same unit as Entry.size, so it
                        // reaches total once every chunk is written.
                        byte[] raw = Unpack(c); output.Write(raw, 0, raw.Length); fetched += raw.Length;
                    }
                // Every changed file is staged and checked before the folder is touched; a
                // mismatch throws here with the game files as they were and the checked chunks
                // still cached.
                if (!Matches(staged, changed[i].hash, changed[i].size)) throw new InvalidDataException("The downloaded " + changed[i].path + " does not match the update.");
            }
            Report("Installing the update...", 100);
            string backup = Path.Combine(state, "backup");
            // File.Move fails when its target exists, so a backup left by an earlier run is
            // cleared first.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            // The journal is written before the first file is touched, and what is replaced is kept
            // in backup until the apply ends, so a cut-off apply can be undone at the next start.
            File.WriteAllText(Path.Combine(state, "journal.json"), Json().Serialize(new Journal { changes = changes }));
            // Each existing target, changed or removed, is moved aside, and its timestamp is
            // dropped so a removed path is no longer remembered as verified.
            foreach (Change c in changes.Where(c => c.existed)) { Directory.CreateDirectory(Path.GetDirectoryName(Local(backup, c.path))); File.Move(Local(root, c.path), Local(backup, c.path)); verified.timestamps.Remove(c.path); }
            for (int i = 0; i < changed.Count; i++) {
                string path = Local(root, changed[i].path);
                // If a move fails here the journal stays, and the next Undo deletes the files
                // already placed and restores their backups.
                Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Move(Path.Combine(state, "staged", i.ToString()), path);
                // The time is read after the move, so it is the time the next plain update will
                // see at this path.
                verified.timestamps[changed[i].path] = File.GetLastWriteTimeUtc(path).Ticks;
            }
            // Deleting the journal completes the apply; the chunks are no longer needed for a resume.
            File.Delete(Path.Combine(state, "journal.json"));
            // The manifest is saved only after the journal is gone, so a cut-off apply leaves the
            // previous manifest as the installed one.
            verified.manifest = envelope.payload;
            File.WriteAllText(Path.Combine(state, "verified.json"), Json().Serialize(verified));
            foreach (string dir in new[] { "backup", "staged", "chunks" }.Select(d => Path.Combine(state, d)).Where(Directory.Exists)) Directory.Delete(dir, true);
            return release.version;
        }
        /// <summary>
        /// Returns one chunk's raw bytes, taking the packed form from the cache when it checks out
        /// and fetching it otherwise.
        /// </summary>
        byte[] Unpack(Chunk c) {
            // Fetched chunks are kept in .revival until the update completes, so an interrupted
            // download resumes without fetching them again.
            string kept = Path.Combine(state, "chunks", c.hash);
            byte[] packed = File.Exists(kept) ? File.ReadAllBytes(kept) : null;
            // A cached copy with the wrong size or hash counts as absent; the fetched copy then
            // overwrites it.
            if (packed == null || packed.Length != c.size || Hash(packed) != c.hash) {
                packed = Fetch("chunks/" + c.hash);
                if (packed.Length != c.size || Hash(packed) != c.hash) throw new InvalidDataException("A downloaded part of the update is damaged.");
                File.WriteAllBytes(kept, packed);
            }
            using (MemoryStream raw = new MemoryStream()) {
                using (GZipStream gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress)) gz.CopyTo(raw);
                byte[] data = raw.ToArray();
                // Both the packed bytes and the inflated bytes are checked, size first, against
                // the chunk's entry.
                if (data.Length != c.rawSize || Hash(data) != c.rawHash) throw new InvalidDataException("A downloaded part of the update is damaged.");
                return data;
            }
        }
        /// <summary>
        /// Replays the journal: each path that existed gets its backed-up file back, and a path
        /// that is new is deleted.
        /// </summary>
        void Undo() {
            Journal journal = Read<Journal>("journal.json");
            if (journal == null) return;
            Report("Undoing an interrupted update...", 0);
            foreach (Change c in journal.changes) {
                string path = Local(root, c.path), kept = Local(Path.Combine(state, "backup"), c.path);
                // A file that existed but was not yet moved aside is still in place.
                if (c.existed && !File.Exists(kept)) continue;
                // Whatever stands at the path now came from the apply, so it goes; for a new path
                // that is the whole undo.
                if (File.Exists(path)) File.Delete(path);
                if (c.existed) File.Move(kept, path);
            }
            // The journal is deleted only after every change is reversed, so an Undo cut off
            // midway repeats at the next start, and entries already restored then have no backup
            // and are skipped.
            File.Delete(Path.Combine(state, "journal.json"));
        }
    }
}
