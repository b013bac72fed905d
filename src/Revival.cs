/*
 * Plain data holders with public fields and no behavior: a Release lists Entry records, each Entry
 * lists Chunk records, an Envelope pairs two strings, and a Journal lists Change records.
 */
using System.Collections.Generic;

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
public List<Chunk> chunks;
}
public class Release {
public string channel;
public int schema;
public int sequence;
public int minLauncher;
public string version;
public List<Entry> files;
}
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
/// This is the only collection initialized at construction; the List fields in the other classes
/// stay null until assigned.
/// </summary>
public Dictionary<string, long> timestamps = new Dictionary<string, long>();
}
}
