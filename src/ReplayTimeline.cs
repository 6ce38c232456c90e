/*
 * Turns a replay file into a timeline dictionary of per-vehicle movement segments, visibility and
 * destruction events, combat data and coverage counters. Decode reads the JSON metadata blocks,
 * then decrypts and inflates the packet block through Inflate, and builds one Track per roster
 * vehicle. It then walks the packet stream twice: once to validate framing and find the time
 * range, and once to feed Position, Close and Event. Position and Flush thin positions into
 * segments, and a points counter passed by ref to them enforces MaxPoints. The file's size and
 * write time are compared before and after reading, so a file that changes meanwhile is rejected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Decodes the recorded packet stream of a replay.  After its header fields
/// the packet block is a Blowfish-encrypted stream whose blocks are chained by
/// XOR with the previous plaintext block, and the decrypted payload is a
/// standard zlib stream ending in Adler-32.
/// </summary>
internal static class ReplayTimeline
{
    internal const string DecoderVersion = "velbelix-wot-2.4.2-v2";
    /// <summary>
    /// Limits on compressed packet bytes, inflated bytes and total JSON header bytes; Decode also
    /// derives its whole-file size cap from MaxHeader plus MaxCompressed.
    /// </summary>
    private const int MaxCompressed = 64 * 1024 * 1024;
    private const int MaxInflated = 256 * 1024 * 1024;
    private const int MaxHeader = 16 * 1024 * 1024;
    /// <summary>
    /// Exceeding either cap aborts with a timeline-limit error rather than truncating the output.
    /// </summary>
    private const int MaxPoints = 250000;
    private const int MaxEvents = 50000;
    /// <summary>
    /// All in seconds of packet time: stored points are at least SampleInterval apart unless a
    /// segment is starting, a pause longer than MaxGap splits a segment, and timestamps above
    /// MaxDuration are rejected.
    /// </summary>
    private const double SampleInterval = 0.5;
    private const double MaxGap = 1.5;
    private const double MaxDuration = 7200.0;

    // Placeholder: the replay cipher key goes here.
    private static readonly byte[] Key = {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    /// <summary>
    /// Per-vehicle state while packets are replayed; Segments collects every run of stored points,
    /// and Segment is whichever run is currently open.
    /// </summary>
    private sealed class Track
    {
        internal string Id;
        internal string VehicleKey;
        internal string PlayerName;
        internal int? Team;
        internal bool Own;
        internal bool Active;
        internal bool Dead;
        /// <summary>
        /// Latest position as [t, x, z] not yet stored; each newer sample replaces it until Flush
        /// writes it.
        /// </summary>
        internal double[] Pending;
        /// <summary>
        /// Also referenced from Segments; null between runs.
        /// </summary>
        internal List<object> Segment;
        /// <summary>
        /// Time of the last accepted position in the current run, or -1 when no run is open.
        /// </summary>
        internal double LastRaw = -1;
        /// <summary>
        /// Zero when the roster gives no maxHealth, which disables the upper health check below.
        /// </summary>
        internal int MaxHealth;
        internal readonly List<object> Segments = new List<object>();
    }

    /// <summary>
    /// D and G tolerate null and wrong types, so nested lookups such as G(D(x), key) chain without
    /// checks and yield null for any missing level.
    /// </summary>
    private static Dictionary<string, object> D(object o)
    { return o as Dictionary<string, object>; }
    private static object G(Dictionary<string, object> d, string key)
    { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
    /// <summary>
    /// Any non-string, non-dictionary enumerable is copied; anything else, including null, yields
    /// an empty list, so callers can loop without null checks.
    /// </summary>
    private static List<object> A(object o)
    {
        List<object> r = new List<object>();
        IEnumerable e = o as IEnumerable;
        if (e != null && !(o is string) && !(o is IDictionary))
            foreach (object v in e) r.Add(v);
        return r;
    }
    private static string S(object o, int n)
    {
        string s = o as string;
        if (s == null) return "";
        // Drop control characters before storing labels.
        StringBuilder b = new StringBuilder();
        // Keeps the first n non-control characters; for "ab\ncd" with n 3 the result is "abc".
        foreach (char c in s) if (!char.IsControl(c) && b.Length < n) b.Append(c);
        return b.ToString();
    }
    /// <summary>
    /// Normalises an id to the decimal text of a positive integer: "007" gives "7", while "-5", "
    /// 5", "0", booleans and null all give an empty string, because NumberStyles.None allows no
    /// sign or whitespace.
    /// </summary>
    private static string Id(object o)
    {
        if (o == null || o is bool) return "";
        ulong v;
        string t = Convert.ToString(o, CultureInfo.InvariantCulture);
        return ulong.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v > 0
            ? v.ToString(CultureInfo.InvariantCulture)
            : "";
    }
    private static string VehicleKey(object o)
    {
        string s = S(o, 100);
        // Only the first hyphen is replaced, so "a-b-c" becomes "a:b-c".
        int hyphen = s.IndexOf('-');
        return hyphen >= 0 ? s.Substring(0, hyphen) + ":" + s.Substring(hyphen + 1) : s;
    }
    private static int? Int(object o)
    {
        int v;
        // Goes through invariant text, so numeric strings convert while fractions such as "1.5",
        // booleans and null give null.
        return o != null && !(o is bool) && int.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (int?)v : null;
    }
    private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    private static Dictionary<string, object> M(params object[] pairs)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        // Keys must be strings and the argument count even.
        for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }
    private static ReplayTimelineException Bad(string text)
    { return new ReplayTimelineException("timeline-format", text); }

    private static byte[] Read(BinaryReader r, int n)
    {
        // BinaryReader.ReadBytes returns whatever was available and does not
        // expose a truncation result.
        if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) throw Bad("The replay is truncated or still being recorded.");
        byte[] b = r.ReadBytes(n);
        if (b.Length != n) throw Bad("The replay is incomplete.");
        return b;
    }
    /// <summary>
    /// Both read in the machine's byte order at offset p.
    /// </summary>
    private static uint U(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
    private static float F(byte[] b, int p) { return BitConverter.ToSingle(b, p); }

    /// <summary>
    /// Decrypts all of encrypted in place, then treats its first compressed bytes as a zlib stream:
    /// two header bytes, raw deflate data and a four-byte big-endian Adler-32 trailer. The result
    /// must be exactly expected bytes long.
    /// </summary>
    private static byte[] Inflate(byte[] encrypted, int compressed, int expected)
    {
        ReplayBlowfish cipher = new ReplayBlowfish(Key);
        // chain starts as zeros, so the first block is XORed with nothing.
        byte[] chain = new byte[8], plain = new byte[8];
        for (int p = 0; p < encrypted.Length; p += 8)
        {
            cipher.DecryptBlock(encrypted, p, plain, 0);
            // The plaintext overwrites the input so the header check and DeflateStream below read
            // decrypted bytes; padding past compressed is decrypted too but never read.
            for (int i = 0; i < 8; i++) { plain[i] ^= chain[i]; chain[i] = plain[i]; encrypted[p+i] = plain[i]; }
        }
        // Zlib header checks: method 8, window field at most 7, the two header bytes as a 16-bit
        // number divisible by 31, and no preset-dictionary bit.
        if (compressed < 6 || (encrypted[0] & 0x0F) != 8 || (encrypted[0] >> 4) > 7 ||
            (((encrypted[0] << 8) + encrypted[1]) % 31) != 0 || (encrypted[1] & 32) != 0)
            throw Bad("The replay packet compression/encryption format is unsupported.");
        byte[] inflated = new byte[expected];
        int total = 0;
        // Skips the two header bytes and leaves out the four checksum bytes, since DeflateStream
        // expects bare deflate data.
        using (MemoryStream ms = new MemoryStream(encrypted, 2, compressed - 6, false))
        using (DeflateStream df = new DeflateStream(ms, CompressionMode.Decompress))
        {
            while (total < expected)
            {
                // Reads in chunks of up to 64 KiB until the declared size is reached or the stream
                // ends.
                int k = df.Read(inflated, total, Math.Min(65536, expected - total));
                if (k == 0) break;
                total += k;
            }
            // total catches output shorter than declared, and the extra ReadByte catches output
            // longer than declared.
            if (total != expected || df.ReadByte() != -1) throw Bad("The replay packet size does not match its declared size.");
        }
        uint a = 1, bsum = 0;
        // Adler-32: a starts at 1, both sums are kept modulo 65521, and the result has b in the
        // high 16 bits and a in the low 16.
        for (int i = 0; i < inflated.Length; i++) { a = (a + inflated[i]) % 65521; bsum = (bsum + a) % 65521; }
        uint storedChecksum = ((uint)encrypted[compressed - 4] << 24) | ((uint)encrypted[compressed - 3] << 16) |
                              ((uint)encrypted[compressed - 2] << 8) | encrypted[compressed - 1];
        if (((bsum << 16) | a) != storedChecksum) throw Bad("The replay packet checksum failed.");
        return inflated;
    }

    private static void Event(List<object> events, double t, string id, string type, string attackerId = null)
    {
        // Events stay in packet order; the optional last argument becomes an extra key only when
        // given.
        if (events.Count >= MaxEvents) throw new ReplayTimelineException("timeline-limit", "This replay contains too many visibility events to display safely.");
        Dictionary<string, object> d = M("t", t, "id", id, "type", type);
        if (attackerId != null) d["attackerId"] = attackerId;
        events.Add(d);
    }

    /// <summary>
    /// Pending is stored only if strictly later than the last stored point, so a duplicate
    /// timestamp is dropped; either way Pending is cleared, and each stored point counts toward
    /// MaxPoints.
    /// </summary>
    private static void Flush(Track track, ref int points)
    {
        if (track.Pending == null || track.Segment == null) return;
        if (track.Segment.Count == 0 || ((double[])track.Segment[track.Segment.Count - 1])[0] < track.Pending[0])
        {
            track.Segment.Add(track.Pending);
            if (++points > MaxPoints) throw new ReplayTimelineException("timeline-limit", "This replay has too many recorded movement points to display safely.");
        }
        track.Pending = null;
    }
    /// <summary>
    /// The pending point is kept, and the next position opens a new segment because Segment is null
    /// and LastRaw is -1.
    /// </summary>
    private static void Close(Track track, ref int points)
    {
        Flush(track, ref points);
        track.Segment = null; track.LastRaw = -1; track.Active = false;
    }
    /// <summary>
    /// Thins positions to about one per SampleInterval: with samples at 0, 0.3 and 0.6 seconds, 0
    /// is stored at once, 0.3 waits in Pending, and 0.6 replaces it and is stored, so 0.3 is
    /// dropped. Dead tracks and out-of-range coordinates are ignored without ending the run.
    /// </summary>
    private static void Position(Track tr, double t, double x, double z, double[] bounds, ref int points)
    {
        if (tr.Dead) return;
        if (!Finite(x) || !Finite(z) || Math.Abs(x) > 100000 || Math.Abs(z) > 100000) return;
        // Keep a generous margin around the map bounds; this rejects impossible
        // sentinels while preserving valid outskirt positions.
        if (bounds != null && (x < bounds[0] - 100 || x > bounds[2] + 100 || z < bounds[1] - 100 || z > bounds[3] + 100)) return;
        // A decreasing packet clock means the packet stream is not contiguous;
        // silently continuing would move targets and events onto the wrong
        // time axis.
        if (tr.LastRaw >= 0 && t < tr.LastRaw) throw Bad("The replay movement timestamps are inconsistent.");
        // For example LastRaw 2.0 and t 3.8 differ by 1.8, more than MaxGap, so the run closes and
        // this point opens a new segment.
        if (tr.LastRaw >= 0 && t - tr.LastRaw > MaxGap) Close(tr, ref points);
        if (tr.Segment == null)
        {
            tr.Segment = new List<object>();
            tr.Segments.Add(tr.Segment);
        }
        // Keeps stored points within MaxGap of each other: with a stored point at 0, Pending at
        // 0.4 and t 1.6, the 0.4 sample is stored before 1.6 takes its place.
        if (tr.Pending != null && tr.Segment.Count > 0 &&
            t - ((double[])tr.Segment[tr.Segment.Count - 1])[0] > MaxGap) Flush(tr, ref points);
        tr.Active = true;
        tr.LastRaw = t;
        tr.Pending = new[] { t, x, z };
        // Stores at once for the first point of a segment or at least SampleInterval after the
        // last stored point; otherwise the point waits in Pending.
        if (tr.Segment.Count == 0 || t - ((double[])tr.Segment[tr.Segment.Count - 1])[0] >= SampleInterval) Flush(tr, ref points);
    }

    /// <summary>
    /// Every failure throws ReplayTimelineException with a category string; metadata may supply map
    /// bounds, and the result holds tracks, events, combat data and coverage counters.
    /// </summary>
    internal static Dictionary<string, object> Decode(string path, IDictionary<string, object> metadata)
    {
        FileInfo preInfo = new FileInfo(path);
        long preLength = preInfo.Length;
        DateTime preWrite = preInfo.LastWriteTimeUtc;
        // 24 bytes is the minimum accepted; the cap allows the largest header plus packet block
        // plus 1024 bytes.
        if (preLength < 24 || preLength > (long)MaxHeader + MaxCompressed + 1024)
            throw Bad("This replay is incomplete or exceeds the supported file-size limit.");
        JavaScriptSerializer metadataParser = new JavaScriptSerializer { MaxJsonLength = MaxHeader, RecursionLimit = 64 };
        Dictionary<string, object> selected = null, personal = null, vehiclesFromPersonal = null;
        byte[] packets;
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (BinaryReader reader = new BinaryReader(fs))
        {
            // Header layout: a fixed four-byte magic value, a block count from 1 to 8, then that
            // many length-prefixed UTF-8 JSON blocks.
            uint magic = reader.ReadUInt32();
            if (magic != 0x11343212u) throw Bad("This file is not a supported WoT replay.");
            uint count = reader.ReadUInt32();
            if (count < 1 || count > 8) throw Bad("The replay metadata block count is unsupported.");
            int headerBytes = 0;
            for (uint i = 0; i < count; i++)
            {
                uint n = reader.ReadUInt32();
                // Each block is at most 8 MiB and the running total at most MaxHeader; the long
                // cast keeps the sum from overflowing int.
                if (n < 1 || n > 8 * 1024 * 1024 || headerBytes + (long)n > MaxHeader) throw Bad("The replay metadata exceeds the safe limit.");
                headerBytes += (int)n;
                object parsed;
                // The UTF8Encoding throws on invalid bytes, and its DecoderFallbackException
                // derives from ArgumentException, so bad encoding is reported the same as bad
                // JSON.
                try { parsed = metadataParser.DeserializeObject(new UTF8Encoding(false, true).GetString(Read(reader, (int)n))); }
                catch (ArgumentException) { throw Bad("The replay JSON metadata is invalid."); }
                Dictionary<string, object> block = D(parsed);
                // Later blocks override earlier ones: selected is the last object with a string
                // mapName, and personal is the last object with a personal dictionary or array
                // whose first element has one, in which case the array's second element supplies
                // the roster.
                if (block != null && G(block, "mapName") is string) selected = block;
                if (block != null && D(G(block, "personal")) != null) personal = block;
                List<object> items = A(parsed);
                if (items.Count > 0 && D(G(D(items[0]), "personal")) != null)
                {
                    personal = D(items[0]);
                    if (items.Count > 1) vehiclesFromPersonal = D(items[1]);
                }
            }
            if (selected == null) throw Bad("The replay has no supported battle metadata.");
            string version = S(G(selected, "clientVersionFromExe"), 100);
            if (!Regex.IsMatch(version, @"\A2[., ]+4[., ]+2(?:[., ]+0)?\z")) throw new ReplayTimelineException("timeline-version", "Animated maps currently support WoT 2.4.2 replays only. This replay's version is not supported.");
            // After the JSON blocks come the inflated and compressed sizes, then the encrypted
            // block padded to whole 8-byte cipher blocks: the remaining bytes must be a multiple
            // of 8 and exceed compressedLength by at most 7.
            uint rawLength = reader.ReadUInt32(), compressedLength = reader.ReadUInt32();
            long available = reader.BaseStream.Length - reader.BaseStream.Position;
            if (rawLength < 12 || rawLength > MaxInflated || compressedLength < 6 || compressedLength > MaxCompressed ||
                available < compressedLength || available - compressedLength > 7 || available % 8 != 0)
                throw Bad("The replay packet block is truncated or exceeds the supported limits.");
            packets = Inflate(Read(reader, (int)available), (int)compressedLength, (int)rawLength);
        }
        // Reject a replay whose size or mtime changed during our read instead
        // of returning a block stitched from two incompatible snapshots.
        FileInfo postInfo = new FileInfo(path);
        postInfo.Refresh();
        if (postInfo.Length != preLength || postInfo.LastWriteTimeUtc != preWrite)
            throw Bad("The replay changed while it was being read. Wait until recording finishes.");
        // The roster from the array-form personal block takes precedence over the selected block's
        // vehicles; it must hold 1 to 180 entries.
        Dictionary<string, object> roster = vehiclesFromPersonal ?? D(G(selected, "vehicles"));
        if (roster == null || roster.Count < 1 || roster.Count > 180)
            throw Bad("The replay vehicle roster is unavailable or exceeds the supported limit.");
        Dictionary<string, object> rosterVehicles = D(G(personal, "vehicles"));
        string owner = Id(G(selected, "playerID"));
        Dictionary<uint, Track> tracks = new Dictionary<uint, Track>();
        foreach (KeyValuePair<string, object> item in roster)
        {
            Dictionary<string, object> entry;
            uint tankId;
            // Roster keys are matched against the first payload word of packets; non-numeric or
            // zero keys and non-dictionary entries are skipped.
            if (!uint.TryParse(item.Key, out tankId) || (entry = D(item.Value)) == null || tankId == 0) continue;
            Track track = new Track
            {
                Id = tankId.ToString(CultureInfo.InvariantCulture),
                VehicleKey = VehicleKey(G(entry, "vehicleType")),
                PlayerName = S(G(entry, "fakeName"), 100),
                Team = Int(G(entry, "team")),
                MaxHealth = Int(G(entry, "maxHealth")) ?? 0
            };
            // Falls back to name when fakeName is missing or empty after filtering.
            if (track.PlayerName.Length == 0) track.PlayerName = S(G(entry, "name"), 100);
            // A track is marked Own when any personal vehicles entry for its key has an
            // accountDBID equal to playerID; with no playerID nothing is marked.
            foreach (object personalVehicle in A(G(rosterVehicles, item.Key)))
                if (owner.Length > 0 && Id(G(D(personalVehicle), "accountDBID")) == owner) track.Own = true;
            tracks[tankId] = track;
        }
        if (tracks.Count == 0) throw Bad("The replay contains no supported vehicle roster.");
        double[] bounds = null;
        object raw;
        // Bounds are read as [minX, minZ, maxX, maxZ], matching how Position compares them, and
        // must be finite, within 100000 and strictly increasing on each axis.
        if (metadata != null && metadata.TryGetValue("bounds", out raw))
        {
            List<object> b = A(raw);
            if (b.Count != 4) throw Bad("The map bounds are invalid.");
            bounds = new double[4];
            for (int i = 0; i < 4; i++)
            {
                try { bounds[i] = Convert.ToDouble(b[i], CultureInfo.InvariantCulture); } catch (Exception) { throw Bad("The map bounds are invalid."); }
                if (!Finite(bounds[i]) || Math.Abs(bounds[i]) > 100000) throw Bad("The map bounds are invalid.");
            }
            if (bounds[2] <= bounds[0] || bounds[3] <= bounds[1]) throw Bad("The map bounds are invalid.");
        }
        List<object> events = new List<object>();
        int points = 0, packetCount = 0, pos = 0, observedPackets = 0, skippedRelativePackets = 0, damageRows = 0;
        double start = double.MaxValue, maxRaw = 0;
        bool bodySeen = false;
        // First validate and measure the stream. Start time is thereafter fixed
        // by the smallest recorded packet timestamp.
        while (pos < packets.Length)
        {
            // Each packet is a 12-byte header (payload length, type, float timestamp) followed by
            // the payload; validating every length here lets the second pass read without bounds
            // checks.
            if (packets.Length - pos < 12 || ++packetCount > 5000000) throw Bad("The replay packet stream is invalid or too large.");
            uint len = U(packets, pos), type = U(packets, pos + 4);
            double rt = F(packets, pos + 8);
            // len is also limited to the bytes left after this header, so pos never passes
            // packets.Length.
            if (len > 8 * 1024 * 1024 || len > packets.Length - pos - 12 || !Finite(rt) || rt < 0 || rt > MaxDuration)
                throw Bad("The replay contains an invalid packet length or timestamp.");
            // Packets typed uint.MaxValue are left out of the time range; start ends as the
            // smallest timestamp and maxRaw as the largest.
            if (type != uint.MaxValue) { start = Math.Min(start, rt); maxRaw = Math.Max(maxRaw, rt); }
            if (type == 0x18 && len >= 4)
            {
                // The body packet begins with its version string.
                uint vl = U(packets, pos + 12);
                // The version length must fit in the payload after its four-byte prefix and be at
                // most 100; trailing nulls are trimmed before comparison.
                if (vl > len - 4 || vl > 100) throw Bad("The replay body version is invalid.");
                if (Encoding.ASCII.GetString(packets, pos + 16, (int)vl).TrimEnd('\0') != "2.4.2.0") throw new ReplayTimelineException("timeline-version", "The replay packet version is not supported by this decoder.");
                bodySeen = true;
            }
            pos += 12 + (int)len;
        }
        // Requires a body packet and a positive time span.
        if (!bodySeen || !Finite(start) || start == double.MaxValue || maxRaw <= start) throw Bad("The replay body is not a supported 2.4.2 recording.");
        pos = 0;
        while (pos < packets.Length)
        {
            int len = (int)U(packets, pos), type = (int)U(packets, pos + 4);
            // Times become relative to start, so the earliest counted packet is at 0.
            double t = F(packets, pos + 8) - start;
            int p = pos + 12;
            Track track;
            if (len >= 4 && tracks.TryGetValue(U(packets, p), out track))
            {
                    // Treated as an appearance: any open run is closed so a new segment starts,
                    // and a position is read from offsets 18 and 26 only when the word at offset 6
                    // is zero.
                    if (type == 5 && len >= 47)
                    {
                        Close(track, ref points);
                        Event(events, t, track.Id, "appear");
                        if (U(packets, p + 6) == 0)
                            Position(track, t, F(packets, p + 18), F(packets, p + 26), bounds, ref points);
                    }
                    else if (type == 4 && len == 4)
                    {
                        // A payload holding only the id is treated as a hide; closing the run
                        // makes any later position start a fresh segment.
                        Close(track, ref points);
                        Event(events, t, track.Id, "hide");
                    }
                    else if (type == 0x0A && len == 45)
                    {
                        // A nonzero word at offset 4 is counted as skipped and not plotted;
                        // otherwise x is at offset 8 and z at offset 16.
                        if (U(packets, p + 4) != 0) skippedRelativePackets++;
                        else { observedPackets++; Position(track, t, F(packets, p + 8), F(packets, p + 16), bounds, ref points); }
                    }
                    else if (type == 8 && len == 22 && U(packets, p + 4) == 4 && U(packets, p + 8) == 10)
                    {
                        // New health at offset 12 and old health at offset 14, both signed 16-bit.
                        short newHealth = BitConverter.ToInt16(packets, p + 12), oldHealth = BitConverter.ToInt16(packets, p + 14);
                        // With MaxHealth 1000, old 300 and new -50 pass both checks, mark the
                        // track dead, close its run and add a destroyed event carrying the word at
                        // offset 16; old 300 and new 1200 fail, since 1200 exceeds max(300, 1000).
                        if (oldHealth >= 0 && (track.MaxHealth <= 0 || oldHealth <= track.MaxHealth + 1))
                        {
                            bool plausible = newHealth <= Math.Max(oldHealth, track.MaxHealth);
                            if (plausible)
                            {
                                damageRows++;
                                // Once dead, Position ignores the track until a later positive
                                // health revives it.
                                if (newHealth <= 0 && !track.Dead)
                                {
                                    track.Dead = true;
                                    Close(track, ref points);
                                    Event(events, t, track.Id, "destroyed", U(packets, p + 16).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (newHealth > 0 && track.Dead)
                                {
                                    track.Dead = false;
                                    Event(events, t, track.Id, "revive");
                                }
                            }
                        }
                    }
            }
            pos += 12 + len;
        }
        List<object> tankList = new List<object>();
        int observedVehicles = 0;
        bool ownObserved = false;
        foreach (KeyValuePair<uint, Track> item in tracks)
        {
            Track track = item.Value;
            // Closing each track stores its final pending point before the counts are taken.
            Close(track, ref points);
            if (track.Segments.Count > 0)
            {
                observedVehicles++;
                if (track.Own) ownObserved = true;
            }
            // own and isOwn carry the same value.
            tankList.Add(M("id", track.Id, "vehicleKey", track.VehicleKey, "playerName", track.PlayerName, "team", track.Team, "own", track.Own, "isOwn", track.Own, "segments", track.Segments));
        }
        // Fails when no track has a segment or no 0x0A packet with a zero word at offset 4 was
        // read.
        if (observedVehicles == 0 || observedPackets == 0) throw new ReplayTimelineException("timeline-positions", "No supported recorded world-position packets were found in this replay.");
        uint ownTrackId = 0;
        // If several tracks are Own, the last one enumerated wins; 0 means none.
        foreach (KeyValuePair<uint, Track> item in tracks)
            if (item.Value.Own) ownTrackId = item.Key;
        Dictionary<string, object> combat = ReplayCombat.Decode(packets, start, maxRaw, new HashSet<uint>(tracks.Keys), ownTrackId);
        // sampleRate 2 matches the 0.5-second SampleInterval.
        return M(
            "schema", 1,
            "decoder", DecoderVersion,
            "clientVersion", "2.4.2.0",
            "mapKey", S(G(selected, "mapName"), 100),
            "timeStart", start,
            "duration", maxRaw - start,
            "tracks", tankList,
            "events", events,
            "combat", combat,
            "coverage", M("label", "Recorded world/AoI positions only; far minimap-only positions are not decoded.", "positionPackets", observedPackets, "observedVehicles", observedVehicles, "rosterVehicles", tracks.Count, "ownObserved", ownObserved, "pointCount", points, "packetCount", packetCount, "sampleRate", 2, "maxGap", MaxGap, "farPositions", false, "visibility", "Entity creation/removal and conservative recorded-position gaps", "healthPackets", damageRows, "relativePacketsSkipped", skippedRelativePackets));
    }
}
