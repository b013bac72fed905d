/*
 * Marks and recognises a folder as belonging to the native-preview channel by means of a marker
 * file with fixed text. It also checks that a release manifest names this channel and lists that
 * same marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Revival {
    public static class NativeChannel {
        public const string Id = "native-preview", MarkerPath = "support/native-channel.txt";
        public const string Marker = "LaserLeagueRevival/native-preview/v1\n";
        public static bool IsMarked(string root) {
            string path = Path.Combine(root, MarkerPath.Replace('/', Path.DirectorySeparatorChar));
            // The comparison is exact, so any extra line, other line ending or other content
            // leaves the folder counted as unmarked.
            return File.Exists(path) && File.ReadAllText(path) == Marker;
        }
        public static void ValidateTarget(string root) {
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any() && !IsMarked(root))
                throw new IOException("This is not a Native Preview installation. Choose an empty, separate folder so your stable client stays unchanged.");
        }
        public static void Claim(string root) {
            ValidateTarget(root);
            if (IsMarked(root)) return;
            string path = Path.Combine(root, MarkerPath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is written without a byte order mark, so its bytes match the hash and size
            // that ValidateRelease expects from the manifest.
            File.WriteAllText(path, Marker, new UTF8Encoding(false));
        }
        public static void ValidateRelease(Release release) {
            if (release.channel != Id || !release.version.StartsWith("native-", StringComparison.Ordinal))
                throw new InvalidDataException("This launcher accepts only the native-preview update channel.");
            // SingleOrDefault throws if the manifest lists the marker path more than once. The
            // path is compared in its forward-slash form.
            var marker = release.files.SingleOrDefault(f => f.path == MarkerPath);
            if (marker == null || marker.seed || marker.hash != Updater.Hash(Encoding.UTF8.GetBytes(Marker)) ||
                marker.size != Encoding.UTF8.GetByteCount(Marker))
                throw new InvalidDataException("The native-preview installation marker is missing or invalid.");
        }
    }
}
