/*
 * Builds, checks and caches a per-replay map timeline as JSON, then serves it to a caller in
 * fixed-size text chunks. Prepare hashes the replay file, derives a cache key, and either loads a
 * matching cached file that passes Validate or decodes the replay through ReplayTimeline and
 * writes the result atomically through Write. The prepared text, its chunk offsets, a fresh token
 * and the replay's length and write time are kept in static fields. Chunk reads those fields, so
 * Prepare must run first, and each new Prepare call invalidates the chunks of earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class TimelineStore
{
    /// <summary>
    /// Carries a short machine-readable Code such as "timeline-cache" or "timeline-data" next to
    /// the user-facing message. Prepare also catches it to treat a bad cache file as a miss.
    /// </summary>
    internal sealed class StoreException : Exception
    {
        internal readonly string Code;
        internal StoreException(string code, string message) : base(message) { Code = code; }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string existing, string replacement, int flags);

    /// <summary>
    /// MaxCharacters is a const, so it already has its value here even though it is declared below.
    /// Deserialising and serialising share the same 25 M character ceiling and a nesting limit of
    /// 64.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer
    {
        MaxJsonLength = MaxCharacters,
        RecursionLimit = 64
    };

    private const int MaxCharacters = 25 * 1024 * 1024;
    private const int MaxBytes = 32 * 1024 * 1024;
    private const int ChunkCharacters = 64 * 1024;
    /// <summary>
    /// These fields hold the single prepared transfer shared by Prepare and Chunk. Only one
    /// timeline can be served at a time, and Chunk refuses requests once currentText is null.
    /// </summary>
    private static string currentText;
    private static string currentKey;
    private static string currentToken;
    private static string currentPath;
    private static long currentLength;
    private static long currentTicks;
    /// <summary>
    /// Holds the start index of each chunk in currentText. Its Count is the chunk count reported to
    /// the caller.
    /// </summary>
    private static List<int> offsets;

    private static object Get(IDictionary<string, object> data, string key)
    {
        object value;
        return data.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Pairs up alternating key and value arguments, so Result("a", 1, "b", 2) gives {a:1, b:2}.
    /// Keys must be strings and the argument count even, or the cast or the i + 1 access throws.
    /// </summary>
    private static Dictionary<string, object> Result(params object[] values)
    {
        Dictionary<string, object> output = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i += 2) output[(string)values[i]] = values[i + 1];
        return output;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form that Hash and FileHash produce.
    /// Uppercase hex is rejected.
    /// </summary>
    private static bool Hex(string value)
    {
        if (value == null || value.Length != 64) return false;
        foreach (char c in value)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// The separator is appended so that a sibling such as "C:\Game2" does not count as inside
    /// "C:\Game". Because of it, the directory itself is not inside itself either. The comparison
    /// ignores case.
    /// </summary>
    private static bool Inside(string path, string directory)
    {
        return path.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the cache folder under root, creates it, then walks up from it toward root checking
    /// each level for a reparse point. The walk stops before root, since Inside(root, root) is
    /// false, so root itself is not checked.
    /// </summary>
    private static string DirectoryFor(string root)
    {
        string directory = Path.GetFullPath(Path.Combine(root, "VELBELIX", "replay-timelines"));
        if (!Inside(directory, Path.GetFullPath(root))) throw new StoreException("timeline-cache", "The map timeline cache location is invalid.");
        Directory.CreateDirectory(directory);
        for (string current = directory; Inside(current, Path.GetFullPath(root)); current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new StoreException("timeline-cache", "The map timeline cache must be in a regular folder in this game installation.");
        return directory;
    }

    private static string Hash(byte[] data)
    {
        // Formats the digest as 64 lowercase hex characters with the dashes from BitConverter
        // removed.
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static string FileHash(string path)
    {
        // Hashes the file as a stream, so the replay (up to 64 MB) is not read into memory at
        // once.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static double Number(object value)
    {
        if (value == null || value is bool || value is string) throw new StoreException("timeline-data", "The map timeline contains an invalid number.");
        double number;
        try { number = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch { throw new StoreException("timeline-data", "The map timeline contains an invalid number."); }
        if (double.IsNaN(number) || double.IsInfinity(number)) throw new StoreException("timeline-data", "The map timeline contains an invalid number.");
        return number;
    }

    /// <summary>
    /// The four values are checked as two min/max pairs, indexes 0 and 2 for one axis and 1 and 3
    /// for the other, each strictly increasing with a span of at most 20000. For example, [-500,
    /// -500, 500, 500] passes, while [10, 0, 10, 5] fails because 10 &gt;= 10.
    /// </summary>
    private static double[] Bounds(object value)
    {
        IList values = value as IList;
        if (values == null || values.Count != 4) throw new StoreException("timeline-map", "This replay's map boundaries are unavailable.");
        double[] bounds = new double[4];
        for (int i = 0; i < 4; i++) bounds[i] = Number(values[i]);
        if (bounds[0] >= bounds[2] || bounds[1] >= bounds[3] || bounds[2] - bounds[0] > 20000 || bounds[3] - bounds[1] > 20000)
            throw new StoreException("timeline-map", "This replay's map boundaries are invalid.");
        return bounds;
    }

    /// <summary>
    /// Entity ids must be strings of 1 to 20 digits. A numeric JSON value for an id fails here,
    /// even though Validate accepts numeric track ids through Convert.ToString.
    /// </summary>
    private static bool Entity(object value)
    {
        string text = value as string;
        return text != null && Regex.IsMatch(text, "^[0-9]{1,20}$");
    }

    /// <summary>
    /// A null value passes only when optional is true. A null required point falls through to the
    /// IList test and throws.
    /// </summary>
    private static void Point(object value, bool optional)
    {
        if (value == null) { if (optional) return; }
        IList point = value as IList;
        if (point == null || point.Count != 2 || Math.Abs(Number(point[0])) > 100000 || Math.Abs(Number(point[1])) > 100000)
            throw new StoreException("timeline-combat", "A recorded shot contains invalid map coordinates.");
    }

    /// <summary>
    /// Allows 0.1 seconds past the duration, so with duration 300 an event at 300.05 passes and one
    /// at 300.2 fails.
    /// </summary>
    private static double EventTime(object value, double duration)
    {
        double time = Number(value);
        if (time < 0 || time > duration + 0.1) throw new StoreException("timeline-combat", "A recorded combat event has an invalid time.");
        return time;
    }

    /// <summary>
    /// A missing damage value is allowed. Any value given must be a whole number from 0 to
    /// 1,000,000, so 12.5 or -1 is rejected.
    /// </summary>
    private static void Damage(object value)
    {
        if (value == null) return;
        double damage = Number(value);
        if (damage < 0 || damage > 1000000 || Math.Floor(damage) != damage)
            throw new StoreException("timeline-combat", "A recorded damage amount is invalid.");
    }

    /// <summary>
    /// All three sections must be present as lists. spots allows at most 5000 entries, shots and
    /// hits at most 20000 each. Every entry needs a valid time. Spots need only a targetId, hits
    /// need attackerId and targetId, and shots need id, shooterId, an optional targetId, a start
    /// point and optional end, direction, impactTime and maxDistance.
    /// </summary>
    private static void ValidateCombat(object value, double duration)
    {
        Dictionary<string, object> combat = value as Dictionary<string, object>;
        if (combat == null) throw new StoreException("timeline-combat", "This map timeline's combat data needs to be rebuilt.");
        string[] sections = { "shots", "hits", "spots" };
        foreach (string section in sections)
        {
            IList events = Get(combat, section) as IList;
            if (events == null || events.Count > (section == "spots" ? 5000 : 20000)) throw new StoreException("timeline-combat", "The recorded combat data exceeds the supported limit.");
            foreach (object entry in events)
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                if (item == null) throw new StoreException("timeline-combat", "The recorded combat data is invalid.");
                double time = EventTime(Get(item, "t"), duration);
                if (section == "spots")
                {
                    if (!Entity(Get(item, "targetId"))) throw new StoreException("timeline-combat", "A recorded spotting target is invalid.");
                    continue;
                }
                string outcome = Get(item, "outcome") as string;
                if (outcome != "damage" && outcome != "ricochet" && outcome != "blocked" && outcome != "miss" && outcome != "unknown")
                    throw new StoreException("timeline-combat", "A recorded shot outcome is invalid.");
                Damage(Get(item, "damage"));
                if (section == "shots")
                {
                    if (!Entity(Get(item, "id")) || !Entity(Get(item, "shooterId")) || (Get(item, "targetId") != null && !Entity(Get(item, "targetId"))))
                        throw new StoreException("timeline-combat", "A recorded shot identity is invalid.");
                    Point(Get(item, "start"), false); Point(Get(item, "end"), true); Point(Get(item, "direction"), true);
                    object impactTime = Get(item, "impactTime");
                    // An impact may be recorded up to 0.1 seconds before the shot time. A shot at
                    // t = 10 with impactTime 9.95 passes, and one with 9.8 fails.
                    if (impactTime != null && EventTime(impactTime, duration) < time - 0.1)
                        throw new StoreException("timeline-combat", "A recorded shot ends before it was fired.");
                    if (Get(item, "maxDistance") != null)
                    {
                        double range = Number(Get(item, "maxDistance"));
                        if (range < 0 || range > 100000) throw new StoreException("timeline-combat", "A recorded shot range is invalid.");
                    }
                }
                else if (!Entity(Get(item, "attackerId")) || !Entity(Get(item, "targetId")))
                    throw new StoreException("timeline-combat", "A recorded hit identity is invalid.");
            }
        }
        // The coverage object is re-serialised only to bound its size at 8 KB of JSON text.
        if (Get(combat, "coverage") != null && Json.Serialize(Get(combat, "coverage")).Length > 8 * 1024)
            throw new StoreException("timeline-combat", "The recorded combat coverage information is invalid.");
    }


    /// <summary>
    /// Runs on both a loaded cache file and a freshly decoded timeline, so anything that reaches
    /// the cache or the caller has passed the same checks. Mismatches in schema, decoder, key,
    /// source hash or map throw "timeline-cache", which Prepare's catch turns into a rebuild.
    /// </summary>
    private static void Validate(Dictionary<string, object> data, string key, string hash, string map, double[] bounds)
    {
        if (Number(Get(data, "schema")) != 1 || !Equals(Get(data, "decoder"), ReplayTimeline.DecoderVersion) || !Equals(Get(data, "cacheKey"), key) ||
            !Equals(Get(data, "sourceSha256"), hash) || !Equals(Get(data, "mapKey"), map))
            throw new StoreException("timeline-cache", "The map timeline cache needs to be rebuilt.");

        double duration = Number(Get(data, "duration"));
        if (duration <= 0 || duration > 7200) throw new StoreException("timeline-data", "The recording duration is unsupported.");
        if (Number(Get(data, "timeStart")) < 0 || !(Get(data, "clientVersion") is string) || !Regex.IsMatch((string)Get(data, "clientVersion"), "^2[.]4[.]2(?:[.]0)?$"))
            throw new StoreException("timeline-version", "Map playback currently supports World of Tanks 2.4.2 recordings.");

        // The cached bounds must match the bounds requested now within 1e-6 per value. Otherwise
        // the stored coordinates were projected for a different map frame.
        double[] cachedBounds = Bounds(Get(data, "bounds"));
        for (int i = 0; i < 4; i++)
            if (Math.Abs(cachedBounds[i] - bounds[i]) > 0.000001)
                throw new StoreException("timeline-cache", "The map timeline projection needs to be rebuilt.");

        // Track ids must be 1 to 20 digits and unique across tracks. The totals are capped at 120
        // tracks, 50000 segments and 250000 points over the whole timeline.
        IList tracks = Get(data, "tracks") as IList;
        if (tracks == null || tracks.Count == 0 || tracks.Count > 120) throw new StoreException("timeline-data", "No supported vehicle movements were recorded.");
        int points = 0;
        int segments = 0;
        HashSet<string> ids = new HashSet<string>();
        foreach (object entry in tracks)
        {
            Dictionary<string, object> track = entry as Dictionary<string, object>;
            IList trackSegments = track == null ? null : Get(track, "segments") as IList;
            if (trackSegments == null) throw new StoreException("timeline-data", "The recorded vehicle tracks are invalid.");
            string textId = Convert.ToString(Get(track, "id"), CultureInfo.InvariantCulture);
            string vehicleKey = Get(track, "vehicleKey") as string;
            string playerName = Get(track, "playerName") as string;
            if (!Regex.IsMatch(textId, "^[0-9]{1,20}$") || !ids.Add(textId) || (vehicleKey != null && vehicleKey.Length > 150) || (playerName != null && playerName.Length > 150))
                throw new StoreException("timeline-data", "The recorded vehicle identities are invalid.");
            // Time must not go backward within a track. previousTrackTime carries the last time of
            // one segment into the next, so segment boundaries do not reset the ordering.
            double previousTrackTime = -1;
            foreach (object segmentEntry in trackSegments)
            {
                IList segment = segmentEntry as IList;
                if (segment == null || segment.Count == 0 || ++segments > 50000) throw new StoreException("timeline-data", "The recorded movement segments are unsupported.");
                double previous = previousTrackTime;
                foreach (object pointEntry in segment)
                {
                    IList point = pointEntry as IList;
                    // Each point is [time, x, y] with up to two extra values, which are not
                    // checked here. x and y may lie up to 100 units outside the bounds: with
                    // bounds [-500, -500, 500, 500], an x of 590 passes and 610 fails.
                    if (point == null || point.Count < 3 || point.Count > 5 || ++points > 250000) throw new StoreException("timeline-data", "This map timeline exceeds the supported movement limit.");
                    double time = Number(point[0]), x = Number(point[1]), y = Number(point[2]);
                    if (time < 0 || time > duration + 0.1 || time < previous || x < bounds[0] - 100 || x > bounds[2] + 100 || y < bounds[1] - 100 || y > bounds[3] + 100)
                        throw new StoreException("timeline-data", "A recorded movement could not be projected reliably onto this map.");
                    previous = time;
                }
                previousTrackTime = previous;
            }
        }
        if (points < 2) throw new StoreException("timeline-data", "This recording does not contain enough supported movement data.");
        ValidateCombat(Get(data, "combat"), duration);
        if (Json.Serialize(Get(data, "coverage")).Length > 8 * 1024) throw new StoreException("timeline-data", "The recording coverage information is invalid.");
    }

    private static void Write(string path, string text)
    {
        // The encoder is created to throw on invalid characters, such as an unpaired surrogate,
        // instead of writing replacement bytes.
        byte[] bytes = new UTF8Encoding(false, true).GetBytes(text);
        if (bytes.Length > MaxBytes) throw new StoreException("timeline-limit", "This map timeline is too large to cache safely.");
        // A unique temporary name next to the target means the write never touches the existing
        // cache file until the move succeeds. CreateNew refuses to reuse an existing file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the move puts the file in place.
                stream.Flush(true);
            }
            if (!MoveFileExW(temporary, path, 9)) throw new StoreException("timeline-cache", "The map timeline could not be saved. Check write access to the VELBELIX folder.");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Takes the length and write time of the replay before hashing and checks them again at the
    /// end, so a replay that changes during preparation is rejected. The cache key hashes the
    /// decoder version, source hash, map, bounds and client version together. A change to any one
    /// of them yields a different file name, so a stale entry is never looked up.
    /// </summary>
    internal static Dictionary<string, object> Prepare(string path, string root, IDictionary<string, object> metadata)
    {
        string map = Get(metadata, "mapKey") as string;
        if (string.IsNullOrEmpty(map) || !Regex.IsMatch(map, "^[A-Za-z0-9_.-]{1,100}$")) throw new StoreException("timeline-map", "This replay's map could not be identified.");
        double[] bounds = Bounds(Get(metadata, "bounds"));
        FileInfo source = new FileInfo(path);
        long expectedLength = source.Length;
        long expectedTicks = source.LastWriteTimeUtc.Ticks;
        if (expectedLength < 20 || expectedLength > 64L * 1024 * 1024) throw new StoreException("timeline-limit", "This recording is incomplete or exceeds the supported size limit.");
        string sourceHash = FileHash(path);
        string key = Hash(Encoding.UTF8.GetBytes(Json.Serialize(new object[] { ReplayTimeline.DecoderVersion, sourceHash, map, bounds, Get(metadata, "clientVersion") })));
        string directory = DirectoryFor(root);
        string cachePath = Path.Combine(directory, key + ".json");
        Dictionary<string, object> decoded = null;
        string text = null;

        // A cache file that is a reparse point is ignored and rebuilt rather than read.
        if (File.Exists(cachePath) && (File.GetAttributes(cachePath) & FileAttributes.ReparsePoint) == 0)
        {
            try
            {
                if (new FileInfo(cachePath).Length > MaxBytes) throw new InvalidDataException();
                text = File.ReadAllText(cachePath, new UTF8Encoding(false, true));
                if (text.Length > MaxCharacters) throw new InvalidDataException();
                decoded = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (decoded == null) throw new InvalidDataException();
                Validate(decoded, key, sourceHash, map, bounds);
            }
            catch (Exception exception)
            {
                // Only errors that point to a missing, damaged or outdated cache file are treated
                // as a cache miss, which leads to a fresh decode. Any other exception type is
                // rethrown unchanged.
                if (!(exception is IOException || exception is InvalidDataException || exception is ArgumentException || exception is InvalidOperationException || exception is FormatException || exception is StoreException || exception is System.Text.DecoderFallbackException)) throw;
                decoded = null;
                text = null;
            }
        }

        if (decoded == null)
        {
            decoded = ReplayTimeline.Decode(path, metadata);
            if (!Equals(Get(decoded, "mapKey"), map)) throw new StoreException("timeline-map", "The recording and selected map do not match.");
            // These fields are set before Validate so that the stored file carries the same key,
            // hash and bounds that a later cache load compares against.
            decoded["cacheKey"] = key;
            decoded["sourceSha256"] = sourceHash;
            decoded["bounds"] = bounds;
            Validate(decoded, key, sourceHash, map, bounds);
            text = Json.Serialize(decoded);
            if (text.Length > MaxCharacters) throw new StoreException("timeline-limit", "This map timeline exceeds the supported cache limit.");
            // The replay is hashed a second time before writing, so a timeline decoded from
            // changed content is not stored under the old source hash.
            if (!string.Equals(FileHash(path), sourceHash, StringComparison.Ordinal)) throw new StoreException("timeline-changed", "The replay changed while its map timeline was being prepared.");
            Write(cachePath, text);
        }

        source = new FileInfo(path);
        if (source.Length != expectedLength || source.LastWriteTimeUtc.Ticks != expectedTicks) throw new StoreException("timeline-changed", "The replay changed while its map timeline was being prepared.");

        currentText = text;
        currentKey = key;
        currentPath = path;
        // A new token on every call makes any chunk request carrying an earlier token fail in
        // Chunk as expired.
        currentToken = Guid.NewGuid().ToString("N");
        currentLength = expectedLength;
        currentTicks = expectedTicks;
        offsets = new List<int>();
        // Splits the text into pieces of at most ChunkCharacters (65536). If a cut would fall
        // between a high and a low surrogate, it moves back one character so neither chunk holds
        // half a pair. For example, 150000 characters give offsets 0, 65536 and 131072, which is
        // three chunks, the last 18928 characters long.
        for (int offset = 0; offset < text.Length;)
        {
            offsets.Add(offset);
            int next = Math.Min(text.Length, offset + ChunkCharacters);
            if (next < text.Length && char.IsHighSurrogate(text[next - 1]) && char.IsLowSurrogate(text[next])) next--;
            offset = next;
        }

        Dictionary<string, object> trackVehicles = new Dictionary<string, object>();
        string ownVehicleId = null;
        // Validate has already ensured that every track is a dictionary, so this cast does not
        // fail on data that reached this point. If more than one track is marked own, the last one
        // wins.
        foreach (Dictionary<string, object> track in (IList)Get(decoded, "tracks"))
        {
            bool own = Equals(Get(track, "own"), true) || Equals(Get(track, "isOwn"), true);
            string trackId = Convert.ToString(Get(track, "id"), CultureInfo.InvariantCulture);
            if (own) ownVehicleId = trackId;
            // Both "own" and "isOwn" are accepted on input, and both are written out with the same
            // value.
            trackVehicles[trackId] = Result("vehicleKey", Get(track, "vehicleKey"), "team", Get(track, "team"), "own", own, "isOwn", own, "playerName", Get(track, "playerName"));
        }
        return Result("schema", 1, "cacheKey", key, "token", currentToken, "chunks", offsets.Count, "totalChars", text.Length, "decoder", Get(decoded, "decoder"), "clientVersion", Get(decoded, "clientVersion"), "mapKey", map, "duration", Get(decoded, "duration"), "timeStart", Get(decoded, "timeStart"), "coverage", Get(decoded, "coverage"), "bounds", bounds, "trackVehicles", trackVehicles, "ownVehicleId", ownVehicleId);
    }

    /// <summary>
    /// Serves one chunk of the text kept by Prepare. The key, token and path must all match the
    /// current transfer; the path comparison ignores case.
    /// </summary>
    internal static Dictionary<string, object> Chunk(string path, IDictionary<string, object> request)
    {
        string key = Get(request, "cacheKey") as string;
        string token = Get(request, "token") as string;
        object indexValue = Get(request, "index");
        if (currentText == null || !Hex(key) || !string.Equals(key, currentKey, StringComparison.Ordinal) || !string.Equals(token, currentToken, StringComparison.Ordinal) || !string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase) || indexValue is bool)
            throw new StoreException("timeline-expired", "The map timeline transfer expired. Load this replay's map again.");
        // The index must be a whole number within the chunk range. A JSON number such as 1.0 is
        // accepted, while 1.5, -1 or a boolean is rejected.
        double rawIndex = Number(indexValue);
        if (rawIndex < 0 || rawIndex >= offsets.Count || Math.Floor(rawIndex) != rawIndex)
            throw new StoreException("timeline-chunk", "The map timeline transfer index is invalid.");
        FileInfo source = new FileInfo(path);
        // If the replay changed since Prepare, the stored text is dropped. Every later request,
        // even one with a valid token, then fails as expired until Prepare runs again.
        if (source.Length != currentLength || source.LastWriteTimeUtc.Ticks != currentTicks)
        {
            currentText = null;
            offsets = null;
            throw new StoreException("timeline-changed", "The replay changed. Load its map timeline again.");
        }
        int index = (int)rawIndex;
        int start = offsets[index];
        // The last chunk runs to the end of the text. Every other chunk ends where the next offset
        // begins.
        int end = index + 1 < offsets.Count ? offsets[index + 1] : currentText.Length;
        return Result("cacheKey", key, "token", token, "index", index, "chunks", offsets.Count, "data", currentText.Substring(start, end - start));
    }
}
