using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using Color = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace Revival {
public class Chunk {
public string hash;
public string rawHash;
public long size;
public long rawSize;
}
public class Entry {
public string path;
public string hash;
public long size;
public bool seed;
/// <summary>
/// Not initialized here either, so an entry can arrive with no chunk list at all.
/// </summary>
public List<Chunk> chunks;
}
public class Release {
public string channel;
public int schema;
public int sequence;
public int minLauncher;
public string version;
/// <summary>
/// Not initialized here, so it stays null until assigned.
/// </summary>
public List<Entry> files;
}
/// <summary>
/// Both fields are plain strings.
/// </summary>
public class Envelope { public string payload; public string signature; }
public class Change {
public string path;
public bool existed;
public bool remove;
}
public class Journal { public List<Change> changes; }
internal class VerifiedAssets {
public string manifest;
/// <summary>
/// Created empty with the object, so it is usable without a null check until something replaces it.
/// </summary>
public Dictionary<string, long> timestamps = new Dictionary<string, long>();
}
}
