// Stand-in for the game's update server, which can't be had here: it packs a folder of game files
// into a signed native-preview release and serves release.json and chunks/<hash> on loopback, at
// the launcher's default feed. Start it as: ReleaseServer.exe [folder] [version] [sequence]
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Revival {
    public static class ReleaseServer {
        // The game's user settings are sent as the seed: installed once, then the player's own.
        public const string SeedPath = "GameProject/Saved/Config/GameUserSettings.ini";
        const int ChunkSize = 64 * 1024;
        public static void Main(string[] args) {
            string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");
            string folder = args.Length > 0 ? args[0] : Path.Combine(stubs, "game"), version = args.Length > 1 ? args[1] : "native-0.6.0";
            var files = Publish(folder, version, args.Length > 2 ? int.Parse(args[2]) : 1, File.ReadAllText(Path.Combine(stubs, "private-key.xml")));
            Uri feed = new Uri(ConfigurationManager.OpenExeConfiguration(typeof(Updater).Assembly.Location).AppSettings.Settings["feed"].Value);
            HttpListener listener = new HttpListener(); listener.Prefixes.Add(feed.AbsoluteUri); listener.Start();
            Console.WriteLine("Serving " + version + " of " + Path.GetFullPath(folder) + " at " + feed);
            while (true) {
                HttpListenerContext c = listener.GetContext(); byte[] body;
                c.Response.StatusCode = files.TryGetValue(c.Request.Url.AbsolutePath.Substring(feed.AbsolutePath.Length), out body) ? 200 : 404;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }
        /// <summary>
        /// Returns the feed's files by their address under the feed: release.json and chunks/<hash>.
        /// A test may edit the release before it is signed.
        /// </summary>
        public static Dictionary<string, byte[]> Publish(string folder, string version, int sequence, string privateKey, Action<Release> edit = null) {
            var files = new Dictionary<string, byte[]>();
            var release = new Release { channel = NativeChannel.Id, schema = 1, sequence = sequence, version = version, files = new List<Entry>() };
            // The marker that NativeChannel.ValidateRelease requires is sent whatever the folder holds.
            release.files.Add(Pack(NativeChannel.MarkerPath, Encoding.UTF8.GetBytes(NativeChannel.Marker), files));
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string path = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                if (path != NativeChannel.MarkerPath) release.files.Add(Pack(path, File.ReadAllBytes(file), files));
            }
            if (edit != null) edit(release);
            string payload = Updater.Json().Serialize(release);
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(privateKey);
                files["release.json"] = Encoding.UTF8.GetBytes(Updater.Json().Serialize(new Envelope { payload = payload, signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), "SHA256")) }));
            }
            return files;
        }
        static Entry Pack(string path, byte[] data, Dictionary<string, byte[]> files) {
            var entry = new Entry { path = path, hash = Updater.Hash(data), size = data.Length, seed = path == SeedPath };
            // An empty file is sent with no chunk list.
            for (int at = 0; at < data.Length; at += ChunkSize) {
                byte[] raw = data.Skip(at).Take(ChunkSize).ToArray();
                var packed = new MemoryStream();
                using (var gz = new GZipStream(packed, CompressionMode.Compress)) gz.Write(raw, 0, raw.Length);
                byte[] chunk = packed.ToArray();
                (entry.chunks = entry.chunks ?? new List<Chunk>()).Add(new Chunk { hash = Updater.Hash(chunk), size = chunk.Length, rawHash = Updater.Hash(raw), rawSize = raw.Length });
                files["chunks/" + entry.chunks.Last().hash] = chunk;
            }
            return entry;
        }
    }
}
