/*
 * Exercises the small files and payloads that servers exchange: a timestamped availability
 * heartbeat, process telemetry with a size-capped JSON snapshot, a release notice read from
 * key=value text, and a stop request file. Each test instance writes under its own randomly named
 * temporary folder, and Dispose deletes that folder recursively so files never carry over between
 * tests. Times are passed in explicitly, so heartbeat freshness can be checked without waiting.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class ServerFilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own folder from
    /// this initializer.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The existence check lets tests that never write a file dispose without error.
    /// </summary>
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void AvailabilityHeartbeatIsOnlineForFifteenSecondsWithItsRegistration()
    {
        var path = Path.Combine(folder, "status", "server-ready.txt");
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        // A missing file reads as offline rather than throwing.
        Assert.False(ServerAvailability.IsOnline(path, now));
        ServerAvailability.Write(path, now, registrationOpen: true);
        // Freshness is inclusive: exactly 15 seconds after the write is still online, 16 seconds
        // is not, and a heartbeat stamped later than now (now one second earlier) also counts as
        // offline.
        Assert.True(ServerAvailability.IsOnline(path, now.AddSeconds(15)));
        Assert.False(ServerAvailability.IsOnline(path, now.AddSeconds(16)));
        Assert.False(ServerAvailability.IsOnline(path, now.AddSeconds(-1)));
        // The registration flag is reported as true only while the heartbeat is fresh. A minute
        // later it reads false, not null.
        Assert.True(ServerAvailability.RegistrationOpen(path, now));
        Assert.False(ServerAvailability.RegistrationOpen(path, now.AddMinutes(1)));
        // Writing without the flag makes RegistrationOpen return null, while an explicit false is
        // kept as false.
        ServerAvailability.Write(path, now);
        Assert.Null(ServerAvailability.RegistrationOpen(path, now));
        ServerAvailability.Write(path, now, false);
        Assert.False(ServerAvailability.RegistrationOpen(path, now));
        // An unrecognised registration value makes the file invalid data. So does a first line
        // that is not a round-trip timestamp, two lines below.
        File.WriteAllText(path, now.ToString("O") + "\nregistration=maybe");
        Assert.Throws<InvalidDataException>(() => ServerAvailability.RegistrationOpen(path, now));
        File.WriteAllText(path, "yesterday");
        Assert.Throws<InvalidDataException>(() => ServerAvailability.IsOnline(path, now));
        Assert.EndsWith(Path.Combine("status", "server-ready.txt"), ServerAvailability.DefaultPath);
    }

    [Fact]
    public void TelemetrySamplesAndSnapshotsMergeSerializeAndDecode()
    {
        using var telemetry = new ProcessTelemetry();
        // The first Sample only sets a baseline, so no CPU percentage exists until a second sample
        // is taken after a short sleep.
        telemetry.Sample();
        Assert.False(telemetry.Metrics().ContainsKey("process_cpu_percent"));
        Thread.Sleep(20);
        telemetry.Sample();
        var metrics = telemetry.Metrics();
        Assert.True(metrics["process_cpu_percent"] >= 0);
        Assert.Equal(ProcessTelemetry.InstanceId, (long)metrics["process_instance"]);
        // The test requires InstanceId to be odd.
        Assert.Equal(1, ProcessTelemetry.InstanceId & 1);
        // The expected values fit first over second over core count times 100, capped at 100. For
        // example, 2/1/4 gives 50, and 9/1/4 would be 225 but is capped. A NaN input or a zero
        // second argument yields null.
        Assert.Equal(50, ProcessTelemetry.NormalizeCpu(2, 1, 4));
        Assert.Equal(100, ProcessTelemetry.NormalizeCpu(9, 1, 4));
        Assert.Null(ProcessTelemetry.NormalizeCpu(double.NaN, 1, 4));
        Assert.Null(ProcessTelemetry.NormalizeCpu(1, 0, 4));

        var snapshot = new ServerProcessSnapshot();
        // The 3.9 workers truncate to 3, the NaN resident size becomes a missing working set, and
        // a single row counts as one service.
        var row = ServerProcessSnapshot.Row("world", new Dictionary<string, double>(metrics) { ["workers"] = 3.9, ["process_rss_bytes"] = double.NaN, ["process_sample_age_s"] = 2 });
        Assert.Equal((3, (double?)null, 1), (row.Workers, row.WorkingSetBytes, row.Services));
        snapshot.Add(row);
        // Both rows carry the same telemetry metrics, and Add merges the second into the first
        // instead of appending it. Services become 2, workers sum to 4, the workload age takes the
        // larger value of 5, and the first row's kind is kept.
        var peer = ServerProcessSnapshot.Row("chat", new Dictionary<string, double>(metrics) { ["workers"] = 1, ["process_sample_age_s"] = 5 });
        snapshot.Add(peer);
        Assert.Equal((1, 2, 4, 5.0, "world"), (snapshot.Rows.Count, snapshot.Rows[0].Services, snapshot.Rows[0].Workers, snapshot.Rows[0].WorkloadAgeSeconds, snapshot.Rows[0].Kind));
        // Rows built from empty metrics are neither merged with each other nor with the first row,
        // so the count becomes three.
        snapshot.Add(ServerProcessSnapshot.Row("a", new Dictionary<string, double>()));
        snapshot.Add(ServerProcessSnapshot.Row("b", new Dictionary<string, double>()));
        Assert.Equal(3, snapshot.Rows.Count);
        // The merged worker total survives a Serialize and Decode round trip.
        var decoded = ServerProcessSnapshot.Decode(snapshot.Serialize());
        Assert.Equal(4, decoded.Rows[0].Workers);

        // Two hundred rows with 300-character kinds push Serialize past MaxJsonBytes. Serialize
        // then removes rows from Rows and counts them in Omitted, so kept plus omitted still
        // equals the 203 rows present.
        for (var i = 0; i < 200; i++) snapshot.Rows.Add(new ServerProcessRow { Kind = new string('k', 300) });
        var json = snapshot.Serialize();
        Assert.True(json.Length <= ServerProcessSnapshot.MaxJsonBytes);
        Assert.Equal(203, snapshot.Rows.Count + snapshot.Omitted);
        // Decode rejects a null row list and a list of 129 rows.
        Assert.Throws<ArgumentException>(() => ServerProcessSnapshot.Decode("{\"Rows\":null}"));
        Assert.Throws<ArgumentException>(() => ServerProcessSnapshot.Decode("{\"Rows\":[" + string.Join(",", Enumerable.Repeat("{}", 129)) + "]}"));
    }

    [Fact]
    public void ReleaseNoticeParsesForTheRunningProcessAndWordsItsMessage()
    {
        var id = Guid.NewGuid();
        // Lines with no equals sign, with an empty key or with an unknown key are skipped. Values
        // are trimmed, so the version reads without its surrounding spaces.
        var notice = ServerReleaseNotice.Parse("pid=42\nphase=published\nversion= 1.4.2 \nnetcode=7\nid=" + id + "\nnoise\n=x\nother=1", 42);
        Assert.Equal(("published", "1.4.2", 7), (notice.Phase, notice.Version, notice.Netcode));
        // When the caller's netcode matches the notice, the message has no netcode remark. A
        // different netcode (6 against 7) appends a netcode-change note.
        Assert.Equal("[Server] Client-Version 1.4.2 ist jetzt im Launcher verfügbar.", notice.Message(7));
        Assert.EndsWith("(Netcode-Änderung).", notice.Message(6));
        // The building phase produces the preparing wording instead of the published one.
        Assert.Equal("[Server] Client-Version 2 wird vorbereitet.", ServerReleaseNotice.Parse($"pid=1\nphase=building\nversion=2\nnetcode=1\nid={id}", 1).Message(1));
        // The notice must name the caller's process id exactly. A different pid, a plus sign, an
        // unknown phase, or a slash in the version each make the text invalid.
        Assert.Throws<InvalidDataException>(() => ServerReleaseNotice.Parse($"pid=42\nphase=published\nversion=1\nnetcode=7\nid={id}", 43));
        Assert.Throws<InvalidDataException>(() => ServerReleaseNotice.Parse($"pid=+42\nphase=published\nversion=1\nnetcode=7\nid={id}", 42));
        Assert.Throws<InvalidDataException>(() => ServerReleaseNotice.Parse($"pid=42\nphase=done\nversion=1\nnetcode=7\nid={id}", 42));
        Assert.Throws<InvalidDataException>(() => ServerReleaseNotice.Parse($"pid=42\nphase=published\nversion=1/2\nnetcode=7\nid={id}", 42));
        // Text of 513 characters is refused outright.
        Assert.Throws<InvalidDataException>(() => ServerReleaseNotice.Parse(new string('x', 513), 42));
    }

    [Fact]
    public void StopRequestFormatsParsesAndIsReadOnlyByItsProcess()
    {
        var request = new ServerStopRequest { ProcessId = 42, RequestId = "abc" };
        // Format fills in the default drain of 15 seconds and ends every line, the last included,
        // with a newline.
        Assert.Equal("pid=42\ndrain=15\nid=abc\n", request.Format());
        // Carriage returns are tolerated, and a drain of 900 is clamped down to 600.
        var parsed = ServerStopRequest.Parse("pid=7\r\ndrain=900\r\nid=x\r\n");
        Assert.Equal((7, 600, "x"), (parsed.ProcessId, parsed.DrainSeconds, parsed.RequestId));
        // Parse returns null instead of throwing when pid is missing or zero, when drain is
        // negative, or when the text is blank.
        Assert.Null(ServerStopRequest.Parse("drain=5"));
        Assert.Null(ServerStopRequest.Parse("pid=0"));
        Assert.Null(ServerStopRequest.Parse("pid=4\ndrain=-1"));
        Assert.Null(ServerStopRequest.Parse(" "));
        var path = Path.Combine(folder, "run", "stop");
        // The second Write replaces the first request. The final assertion shows that only one
        // file remains in the folder.
        ServerStopRequest.Write(path, request);
        ServerStopRequest.Write(path, new ServerStopRequest { ProcessId = 42, DrainSeconds = 3 });
        Assert.Equal(3, ServerStopRequest.TryRead(path, 42).DrainSeconds);
        // TryRead returns null for another process's request and for a missing file.
        Assert.Null(ServerStopRequest.TryRead(path, 43));
        Assert.Null(ServerStopRequest.TryRead(Path.Combine(folder, "missing"), 42));
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "run")));
    }
}
