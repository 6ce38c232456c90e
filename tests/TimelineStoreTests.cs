/*
 * Checks that TimelineStore.Prepare decodes a replay into a cache file and returns a summary, and
 * that TimelineStore.Chunk serves that file in pieces. Chunk accepts a request only with the
 * cacheKey and token of the latest Prepare and an index below the chunk count. Failures are
 * checked through StoreException codes and messages. Each test instance works in its own directory
 * holding both the replay and the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public sealed class TimelineStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh directory.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string path;

    public TimelineStoreTests()
    {
        Directory.CreateDirectory(root);
        TestReplay replay = new TestReplay();
        // Half an hour of movement makes a timeline of more than one chunk.
        for (int i = 0; i < 3600; i++) replay.Move(1, 10 + i * 0.5, i * 0.1f, i * 0.07f);
        path = replay.Write(Path.Combine(root, "battle.wotreplay"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    private static Dictionary<string, object> Metadata(string map, params object[] bounds)
    {
        // The clientVersion matches TestReplay's default versions.
        return new Dictionary<string, object> { { "mapKey", map }, { "bounds", bounds }, { "clientVersion", "2.4.2.0" } };
    }

    /// <summary>
    /// The name map_a matches the recording's mapName.
    /// </summary>
    private Dictionary<string, object> Prepare() { return TimelineStore.Prepare(path, root, Metadata("map_a", -500, -500, 500, 500)); }

    private string CachePath(Dictionary<string, object> summary)
    {
        return Path.Combine(root, "VELBELIX", "replay-timelines", summary["cacheKey"] + ".json");
    }

    private static Dictionary<string, object> Chunk(Dictionary<string, object> summary, object index, string path)
    {
        // The index is passed as an object so tests can send summary["chunks"] as it was boxed.
        return TimelineStore.Chunk(path, new Dictionary<string, object> { { "cacheKey", summary["cacheKey"] }, { "token", summary["token"] }, { "index", index } });
    }

    private static string Code(Action action) { return Assert.Throws<TimelineStore.StoreException>(action).Code; }

    [Fact]
    public void PrepareWritesCacheAndReusesIt()
    {
        Dictionary<string, object> first = Prepare();
        string cache = CachePath(first);
        Assert.Equal("1", first["ownVehicleId"]);
        // A fixed timestamp on the cache file shows whether a later Prepare rewrites it.
        DateTime written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(cache, written);
        Dictionary<string, object> second = Prepare();
        Assert.Equal(first["cacheKey"], second["cacheKey"]);
        // Each Prepare issues a new token even when it reuses the cache.
        Assert.NotEqual(first["token"], second["token"]);
        Assert.Equal(written, File.GetLastWriteTimeUtc(cache));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(cache)));
    }

    [Fact]
    public void ChunksJoinToCachedText()
    {
        Dictionary<string, object> summary = Prepare();
        Assert.True((int)summary["chunks"] > 1);
        StringBuilder text = new StringBuilder();
        // Concatenating the data of every chunk in order must reproduce the cache file exactly.
        for (int i = 0; i < (int)summary["chunks"]; i++) text.Append(Chunk(summary, i, path)["data"]);
        Assert.Equal(File.ReadAllText(CachePath(summary)), text.ToString());
    }

    [Fact]
    public void PrepareRefusesBadMaps()
    {
        // A map key with a space and a bounds box of zero width are both refused with
        // "timeline-map".
        Assert.Equal("timeline-map", Code(() => TimelineStore.Prepare(path, root, Metadata("map a", -500, -500, 500, 500))));
        Assert.Equal("timeline-map", Code(() => TimelineStore.Prepare(path, root, Metadata("map_a", 0, 0, 0, 500))));
        // A map_b key with otherwise valid metadata fails only because the recording is map_a.
        Assert.Equal("The recording and selected map do not match.", Assert.Throws<TimelineStore.StoreException>(() => TimelineStore.Prepare(path, root, Metadata("map_b", -500, -500, 500, 500))).Message);
    }

    [Fact]
    public void ChunkRefusesStaleRequests()
    {
        Dictionary<string, object> earlier = Prepare(), summary = Prepare();
        // The second Prepare replaces the first token.
        Assert.Equal("timeline-expired", Code(() => Chunk(earlier, 0, path)));
        Assert.Equal("timeline-chunk", Code(() => Chunk(summary, summary["chunks"], path)));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(1));
        // A newer write time on the replay makes a valid request fail, and after that the same
        // token counts as expired.
        Assert.Equal("timeline-changed", Code(() => Chunk(summary, 0, path)));
        Assert.Equal("timeline-expired", Code(() => Chunk(summary, 0, path)));
    }

    [Fact]
    public void DamagedCacheIsRebuilt()
    {
        string cache = CachePath(Prepare()), text = File.ReadAllText(cache);
        // A cache cut off mid-object is replaced by a rebuild identical to the first.
        File.WriteAllText(cache, "{\"schema\":1");
        Prepare();
        Assert.Equal(text, File.ReadAllText(cache));
        // A cache that parses but holds no object is rebuilt too.
        File.WriteAllText(cache, "[]");
        Prepare();
        Assert.Equal(text, File.ReadAllText(cache));
    }
}
