/*
 * Checks that ReplayTimeline.Decode turns a built replay into a timeline dictionary of tracks,
 * events and combat sections, and that it refuses replays with another version, a bad checksum or
 * a cut-off packet block. Each test builds a replay with TestReplay, writes it to one temporary
 * file and decodes it with bounds of -500 to 500. Expected values are compared as serialized JSON.
 * All times in them are seconds after the recording starts at 10.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public sealed class ReplayTimelineTests : IDisposable
{
    /// <summary>
    /// One temporary file per test instance, rewritten by every decode and removed in Dispose.
    /// </summary>
    private readonly string path = Path.GetTempFileName();

    public void Dispose() { File.Delete(path); }

    private static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

    private Dictionary<string, object> Decode(TestReplay replay)
    {
        // Every decode here passes the same square bounds as metadata; only the truncation test
        // passes null.
        return ReplayTimeline.Decode(replay.Write(path), new Dictionary<string, object> { { "bounds", new object[] { -500, -500, 500, 500 } } });
    }

    private static List<object> Combat(Dictionary<string, object> timeline, string section)
    {
        return (List<object>)((Dictionary<string, object>)timeline["combat"])[section];
    }

    [Fact]
    public void DecodesMovementsEventsAndCombat()
    {
        // Vehicle 1 has a sample at 10.25 that the expected track omits. Vehicle 2 is hidden at
        // 11.25 and reappears at 12. Vehicle 3 takes 200 damage, its health reaches 0, and it is
        // last seen at 12. Shot 7 is traced from (3,0) and ends at (100,0).
        TestReplay replay = new TestReplay()
            .Move(1, 10, 0, 0).Move(3, 10, 100, 0).Move(1, 10.25, 1, 0).Move(1, 10.5, 2, 0).Appear(2, 10.5, 50, 50)
            .Move(1, 11, 3, 0).Move(2, 11, 51, 50).Move(3, 11, 100, 0).Tracer(1, 11, 7, 3, 0).Hide(2, 11.25)
            .Terminal(11.5, 7, 100, 0).Impact(3, 11.5, 1, 200).Health(3, 11.5, 0, 200, 1)
            .Move(3, 12, 101, 0).Appear(2, 12, 60, 50).Combat(999, 56, 12, (byte)1, (byte)1, (byte)0, 2u, new byte[8], (ushort)1);
        Dictionary<string, object> timeline = Decode(replay);
        List<object> tracks = (List<object>)timeline["tracks"];
        // Samples are [t, x, z]: 10, 10.5 and 11 become 0, 0.5 and 1.
        Assert.Equal("[[[0,0,0],[0.5,2,0],[1,3,0]]]", Json(((Dictionary<string, object>)tracks[0])["segments"]));
        // The hide at 1.25 ends the first segment, so the reappearance at 2 starts a new one.
        Assert.Equal("[[[0.5,50,50],[1,51,50]],[[2,60,50]]]", Json(((Dictionary<string, object>)tracks[1])["segments"]));
        // Vehicle 3's sample at 12 (101,0) comes after its destruction at 1.5 and is absent from
        // its track.
        Assert.Equal("[[[0,100,0],[1,100,0]]]", Json(((Dictionary<string, object>)tracks[2])["segments"]));
        Assert.Equal(true, ((Dictionary<string, object>)tracks[0])["own"]);
        // The "usa-A1" vehicleType from the header becomes the key "usa:A1".
        Assert.Equal("usa:A1", ((Dictionary<string, object>)tracks[0])["vehicleKey"]);
        Assert.Equal("[{\"t\":0.5,\"id\":\"2\",\"type\":\"appear\"},{\"t\":1.25,\"id\":\"2\",\"type\":\"hide\"},{\"t\":1.5,\"id\":\"3\",\"type\":\"destroyed\",\"attackerId\":\"1\"},{\"t\":2,\"id\":\"2\",\"type\":\"appear\"}]",
            Json(timeline["events"]));
        // The recorded shot number 7 is reported as shot id "1". The direction and the 500 maximum
        // come from the tracer payload. The end point comes from the terminal packet, and the
        // target and damage come from the impact.
        Assert.Equal("[{\"id\":\"1\",\"shooterId\":\"1\",\"t\":1,\"start\":[3,0],\"end\":[100,0],\"direction\":[1,0],\"maxDistance\":500,\"outcome\":\"damage\",\"impactTime\":1.5,\"targetId\":\"3\",\"damage\":200}]",
            Json(Combat(timeline, "shots")));
        Assert.Equal("[{\"t\":1.5,\"attackerId\":\"1\",\"targetId\":\"3\",\"damage\":200,\"outcome\":\"damage\",\"reason\":0,\"source\":\"impact\",\"shotId\":\"1\"}]",
            Json(Combat(timeline, "hits")));
        // The subtype 56 packet at 12 naming entity 2 is reported as a spot at t = 2.
        Assert.Equal("[{\"t\":2,\"targetId\":\"2\"}]", Json(Combat(timeline, "spots")));
    }

    [Fact]
    public void RefusesOtherVersions()
    {
        // Both the header's client version and the version inside the packet stream must match
        // 2.4.2.0. A mismatch in either gives the code "timeline-version".
        TestReplay header = new TestReplay { ClientVersion = "2.4.1" }.Move(1, 10, 0, 0).Move(1, 11, 0, 0);
        Assert.Equal("timeline-version", Assert.Throws<ReplayTimelineException>(() => Decode(header)).Code);
        TestReplay body = new TestReplay { BodyVersion = "2.4.1.0" }.Move(1, 10, 0, 0).Move(1, 11, 0, 0);
        Assert.Equal("timeline-version", Assert.Throws<ReplayTimelineException>(() => Decode(body)).Code);
    }

    [Fact]
    public void RefusesDamagedAndTruncatedFiles()
    {
        TestReplay damaged = new TestReplay { DamagedChecksum = true }.Move(1, 10, 0, 0).Move(1, 11, 0, 0);
        Assert.Equal("The replay packet checksum failed.", Assert.Throws<ReplayTimelineException>(() => Decode(damaged)).Message);
        byte[] whole = new TestReplay().Move(1, 10, 0, 0).Move(1, 11, 0, 0).Build();
        // Dropping the last 8 encrypted bytes leaves less data than the stored compressed length.
        Array.Resize(ref whole, whole.Length - 8);
        File.WriteAllBytes(path, whole);
        ReplayTimelineException truncated = Assert.Throws<ReplayTimelineException>(() => ReplayTimeline.Decode(path, null));
        Assert.Equal("The replay packet block is truncated or exceeds the supported limits.", truncated.Message);
    }

    [Fact]
    public void SilenceSplitsSegment()
    {
        // The 0.5 s gap keeps one segment, while the 2 s gap from 10.5 to 12.5 starts a new one.
        Dictionary<string, object> timeline = Decode(new TestReplay().Move(1, 10, 0, 0).Move(1, 10.5, 1, 0).Move(1, 12.5, 2, 0));
        Assert.Equal("[[[0,0,0],[0.5,1,0]],[[2.5,2,0]]]", Json(((Dictionary<string, object>)((List<object>)timeline["tracks"])[0])["segments"]));
    }

    [Fact]
    public void HealthRecordAddsOnlyUnexplainedDamage()
    {
        // Health drops from 500 to 300, a loss of 200. The impact explains 120, so a
        // health-sourced hit adds the other 80, listed before the impact hit.
        TestReplay replay = new TestReplay().Move(1, 10, 0, 0).Move(3, 11, 100, 0).Impact(3, 11.5, 1, 120).Health(3, 11.5, 300, 500, 1);
        Assert.Equal("[{\"t\":1.5,\"attackerId\":\"1\",\"targetId\":\"3\",\"damage\":80,\"outcome\":\"damage\",\"reason\":0,\"source\":\"health\"}," +
            "{\"t\":1.5,\"attackerId\":\"1\",\"targetId\":\"3\",\"damage\":120,\"outcome\":\"damage\",\"reason\":0,\"source\":\"impact\"}]",
            Json(Combat(Decode(replay), "hits")));
    }

    [Fact]
    public void OwnShotResultGivesOutcome()
    {
        // The subtype 54 packet from witness 999 at 11.5 names target 2. The expected outcome is a
        // ricochet with 0 damage, tied to shot "1".
        TestReplay replay = new TestReplay().Move(1, 10, 0, 0).Move(2, 11, 50, 50).Tracer(1, 11, 7, 0, 0).Terminal(11.5, 7, 50, 50)
            .Combat(999, 54, 11.5, (byte)1, 2u, 8u, (byte)0);
        Dictionary<string, object> timeline = Decode(replay);
        Dictionary<string, object> shot = (Dictionary<string, object>)Combat(timeline, "shots")[0];
        Assert.Equal("ricochet", shot["outcome"]);
        Assert.Equal("2", shot["targetId"]);
        Assert.Equal("[{\"t\":1.5,\"attackerId\":\"1\",\"targetId\":\"2\",\"damage\":0,\"outcome\":\"ricochet\",\"reason\":0,\"source\":\"shot-result\",\"shotId\":\"1\"}]",
            Json(Combat(timeline, "hits")));
    }
}
