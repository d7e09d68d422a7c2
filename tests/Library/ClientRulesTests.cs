/*
 * Covers small client-side rules: window placement clamping, camera preference checks and distance
 * toggling, a rate-limited diagnostic log budget, request ids for give commands, fixed-size
 * character sound frames, a frame timing window with bounded report text, and input and map
 * helpers. Several of these keep state across calls, so the tests call them in timestamp order and
 * read the state back after each step.
 */
using System.Text;
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class ClientRulesTests
{
    [Fact]
    public void WindowBoundsAndCameraPreferences()
    {
        // A window larger than the 800 by 600 screen is shrunk to fit and moved to the origin.
        // When the window fits, x is pulled back so the right edge stays on screen: 1920 - 800 =
        // 1120.
        float x = 1500, y = -5, width = 1200, height = 700;
        ClientWindowBounds.Clamp(ref x, ref y, ref width, ref height, 800, 600, 1024, 768);
        Assert.Equal((0f, 0f, 800f, 600f), (x, y, width, height));
        x = 1500; width = 800; height = 600;
        ClientWindowBounds.Clamp(ref x, ref y, ref width, ref height, 1920, 1080, 640, 480);
        Assert.Equal((1120f, 800f), (x, width));
        // Sensitivity rejects NaN, and a maximum zoom of 5.9 is refused.
        Assert.True(ClientCameraPreferences.IsValidSensitivity(5) && !ClientCameraPreferences.IsValidSensitivity(float.NaN));
        Assert.False(ClientCameraPreferences.IsValidMaxZoom(5.9f));
        // Leaving a nonzero distance returns 0 and records 30 in previous. From zero, the call
        // returns its last argument in both cases shown here, 30 and then 20.
        float previous = 0;
        Assert.Equal(30f, ClientCameraPreferences.ToggleDistance(0, ref previous, 40, 30));
        Assert.Equal(0f, ClientCameraPreferences.ToggleDistance(50, ref previous, 40, 30));
        Assert.Equal(30f, previous);
        Assert.Equal(20f, ClientCameraPreferences.ToggleDistance(0, ref previous, 40, 20));
    }

    [Fact]
    public void LogBudgetSpacesAndLimitsMessagesPerWindow()
    {
        // With a limit of 2 per 10-second window, the calls at 0 and 1 use both slots. The call at
        // 0.5 is refused as too close to the previous one and the call at 5 as over the limit, and
        // both count as suppressed. At 10 a new window opens. TakeSuppressed returns the count and
        // resets it, and a zero limit throws.
        var budget = new DiagnosticLogBudget(2, 10);
        Assert.True(budget.TryAcquire(0));
        Assert.False(budget.TryAcquire(0.5));
        Assert.True(budget.TryAcquire(1));
        Assert.False(budget.TryAcquire(5));
        Assert.True(budget.TryAcquire(10));
        Assert.Equal(2, budget.TakeSuppressed());
        Assert.Equal(0, budget.Suppressed);
        Assert.Throws<ArgumentOutOfRangeException>(() => new DiagnosticLogBudget(0));
    }

    [Fact]
    public void GiveCommandsGetOneRequestId()
    {
        // A give command from the named sender gets one trailing GUID, and its trailing spaces are
        // trimmed. A message that already carries an id comes back unchanged, so a retry never
        // adds a second one. Other text, a bare /give and a null sender pass through; a null
        // message throws.
        var prepared = ChatRequestIdentity.PrepareGive("Bob: /give alice 3 wood  ", "Bob");
        Assert.Matches("^Bob: /give alice 3 wood [0-9a-f-]{36}$", prepared);
        Assert.Equal(prepared, ChatRequestIdentity.PrepareGive(prepared, "Bob"));
        Assert.Equal("/giveaway", ChatRequestIdentity.PrepareGive("/giveaway", "Bob"));
        Assert.Equal("/give", ChatRequestIdentity.PrepareGive("/give", "Bob"));
        Assert.Equal("hello", ChatRequestIdentity.PrepareGive("hello", null!));
        Assert.Throws<ArgumentNullException>(() => ChatRequestIdentity.PrepareGive(null!, "Bob"));
    }

    [Fact]
    public void CharacterSoundsAreThirtyTwoByteFrames()
    {
        // A sound encodes to exactly 32 bytes. Shorter input, a zero sequence and a NaN written at
        // byte 24 all raise FormatException.
        var sound = new CharacterSound(Guid.NewGuid(), 3, 1, 2, 3);
        var bytes = sound.Encode();
        Assert.Equal(32, bytes.Length);
        var decoded = CharacterSound.Decode(bytes);
        Assert.Equal((sound.CharacterId, 3, 2f), (decoded.CharacterId, decoded.Sequence, decoded.Y));
        Assert.Throws<FormatException>(() => CharacterSound.Decode(bytes.Take(31).ToArray()));
        Assert.Throws<FormatException>(() => new CharacterSound(Guid.NewGuid(), 0, 0, 0, 0));
        Array.Copy(BitConverter.GetBytes(float.NaN), 0, bytes, 24, 4);
        Assert.Throws<FormatException>(() => CharacterSound.Decode(bytes));
    }

    [Fact]
    public void FrameKpiWindowClassifiesFramesAndBoundsItsReports()
    {
        // NaN and negative durations count as invalid frames and are not sampled. The sample
        // buffer keeps the first 10 valid frames and marks later ones unsampled, so 60 ms from
        // frame 4 is both the worst frame and the 95th percentile, and percentile 0 is frame 5's
        // value of 5.
        var window = new ClientFrameKpiWindow(["menu", "map"], ["draws", "jobs"], sampleCapacity: 10, slowFrameMs: 50);
        Assert.False(window.RecordCompletedFrame(1, float.NaN));
        Assert.False(window.RecordCompletedFrame(2, -1));
        Assert.True(window.RecordCompletedFrame(3, 10));
        // The held buttons and the 2 recorded here for the running frame attach to frame 4, which
        // reports held=LM and state=map.
        window.SampleRunningFrame(ClientFrameKpiWindow.ButtonLeft | ClientFrameKpiWindow.ButtonMiddle | 8, 2);
        Assert.True(window.RecordCompletedFrame(4, 60));
        // WorstCounters can be written directly, and the spike context rounds its value to two
        // decimals.
        window.WorstCounters[0] = 12.345;
        for (var id = 5; id < 16; id++) window.RecordCompletedFrame(id, id);
        Assert.Equal((13L, 2L, 10), (window.Frames, window.InvalidFrames, window.SampleCount));
        Assert.Equal((1L, 12L, 12L, 12L, 0L), (window.ClassFrames(5), window.ClassFrames(1), window.ClassFrames(2), window.ClassFrames(4), window.ClassFrames(3)));
        Assert.Equal(60f, window.Percentile(0.95));
        Assert.Equal(5f, window.Percentile(0));
        Assert.Equal(4L, window.WorstFrameId);
        Assert.Contains(";L=12/", window.FormatInputSummary());
        Assert.Contains(";unsampled=1/10/10/0", window.FormatInputSummary());
        // The invalid count is broken down by reason after the total.
        Assert.StartsWith("frames=13;invalid=2(1/1/0 nonFinite/negative/over600000ms)", window.FormatInputSummary());
        Assert.Equal("frameId=4;frameMs=60;held=LM;state=map;gpu=1;draws=12.35", window.FormatSpikeContext("gpu=1"));
        // Spike context is cut to 1000 characters ending in a truncated marker; after Reset it is
        // empty.
        var spike = window.FormatSpikeContext(new string('x', 2000));
        Assert.Equal(1000, spike.Length);
        Assert.EndsWith(";truncated=1", spike);
        window.Reset();
        Assert.Equal("", window.FormatSpikeContext());

        // The placeholder caps the needed size at 999999. AppendOptionalLines adds name=value
        // lines within the 120-byte budget. An oversized value is replaced by a placeholder and
        // counted as withheld; 83 is a=, the 80 characters and the newline. Newlines inside a
        // value become spaces, and name and value lists of different lengths throw.
        Assert.Equal("omitted=payloadBudget;neededBytes=999999", ClientFrameKpiWindow.OmittedPlaceholder(5_000_000));
        var payload = new StringBuilder("head\n");
        var withheld = ClientFrameKpiWindow.AppendOptionalLines(payload, 120, ["a", "b"], [new string('x', 80), "multi\nline"]);
        Assert.Equal(1, withheld);
        Assert.Equal("head\na=omitted=payloadBudget;neededBytes=83\nb=multi line\n", payload.ToString());
        Assert.Throws<ArgumentException>(() => ClientFrameKpiWindow.AppendOptionalLines(payload, 1, ["a"], []));
    }

    [Fact]
    public void FunctionKeysPointerDragsMapsAndModeration()
    {
        // A press is consumed only on the frame last observed for it. Repeated down observations
        // move it to frame 11, so frame 10 fails and a second consume fails too. After a release,
        // a press seen at 13 cannot be consumed at 15, and key 15 seen at 1 cannot be consumed at
        // 2.
        var router = new FunctionKeyPressRouter();
        router.Observe(3, true, 10);
        router.Observe(3, true, 11);
        Assert.False(router.Consume(3, 10));
        Assert.True(router.Consume(3, 11));
        Assert.False(router.Consume(3, 12));
        router.Observe(3, false, 12);
        router.Observe(3, true, 13);
        Assert.False(router.Consume(3, 15));
        router.Observe(15, true, 1);
        Assert.False(router.Consume(15, 2));

        // A drag is dropped only when the second argument is 0 and the last flag is clear.
        Assert.True(PointerDragEventGate.ShouldDrop(true, 0, false, false));
        Assert.False(PointerDragEventGate.ShouldDrop(true, 7, false, false));
        Assert.False(PointerDragEventGate.ShouldDrop(true, 0, false, true));
        // Stats are kept per frame. Frame 1 gathers the dropped drag, its cycle time, the dispatch
        // time from the tail without the leak flag and a leak from the tail with it, while frame 4
        // is counted separately and frame 3 reads as empty.
        var stats = new PointerDragFrameStats();
        stats.Record(1, true);
        stats.RecordCycle(1, 2.5);
        stats.RecordTail(1, false, 1.5);
        stats.RecordTail(1, true, 9);
        stats.Record(4, false);
        var previous = stats.ForFrame(1);
        Assert.Equal((1, 1, 1, 2.5, 1.5), (previous.Drags, previous.Dropped, previous.Leaks, previous.CycleMs, previous.DispatchMs));
        Assert.Equal(1, stats.ForFrame(4).Drags);
        Assert.Equal(0, stats.ForFrame(3).Drags);

        // Labels hide while the second flag is set and stay hidden until 1.2. Overlay refreshes
        // are throttled: 0.2 is refused after 0, and 0.3 succeeds only with the last flag set.
        var map = new MapInteractionBudget();
        Assert.True(map.LabelsVisible(0, false));
        Assert.False(map.LabelsVisible(1, true));
        Assert.False(map.LabelsVisible(1.1f, false));
        Assert.True(map.LabelsVisible(1.2f, false));
        Assert.True(map.RefreshOverlay(0, true, true));
        Assert.False(map.RefreshOverlay(0.2f, true, true));
        Assert.False(map.RefreshOverlay(0.3f, true, false));
        Assert.True(map.RefreshOverlay(0.3f, true, true));
        // ProjectionSize stays between 128 and 768 and gives 320 for 300.
        Assert.Equal(320, MapInteractionBudget.ProjectionSize(300));
        Assert.Equal(128, MapInteractionBudget.ProjectionSize(1));
        Assert.Equal(768, MapInteractionBudget.ProjectionSize(5000));
        // NormalizePan scales (3, 4) to unit length, giving 0.6 and 0.8.
        float east = 3, north = 4;
        MapInteractionBudget.NormalizePan(ref east, ref north);
        Assert.Equal((0.6f, 0.8f), (east, north));
        // Identical inputs pass with a last argument of 1 and fail with 0.9.
        Assert.True(MapInteractionBudget.VerifyStationary(true, true, false, 1, true, 0.5f, 0, true, 1));
        Assert.False(MapInteractionBudget.VerifyStationary(true, true, false, 1, true, 0.5f, 0, true, 0.9f));
        Assert.False(MapInteractionBudget.VerifyStationary(true, true, true, 1, true, 0, 0, false, 0));
        // Clamp(1500, 1000) gives 100, so the upper limit follows the second argument, and
        // MaximumRadius never exceeds 10000. NaN falls back to the default radius, a tiny radius
        // rises to the minimum, and a zero argument throws.
        Assert.Equal(100f, MapViewLimits.Clamp(1500, 1000));
        Assert.Equal(MapViewLimits.DefaultRadius, MapViewLimits.Clamp(float.NaN, 1e6));
        Assert.Equal(MapViewLimits.MinimumRadius, MapViewLimits.Clamp(1, 1e6));
        Assert.Equal(10000f, MapViewLimits.MaximumRadius(1e9));
        Assert.Throws<ArgumentOutOfRangeException>(() => MapViewLimits.MaximumRadius(0));

        // A bare mod flips the current state, and on and off are matched case-insensitively. An
        // unknown word or an empty list fails, and after a failure enabled holds the current state
        // that was passed in.
        Assert.True(ModerationToggle.TryParse(["mod"], true, out var enabled) && !enabled);
        Assert.True(ModerationToggle.TryParse(["mod", "ON"], false, out enabled) && enabled);
        Assert.True(ModerationToggle.TryParse(["mod", "off"], true, out enabled) && !enabled);
        Assert.False(ModerationToggle.TryParse(["mod", "maybe"], true, out enabled));
        Assert.True(enabled);
        Assert.False(ModerationToggle.TryParse([], true, out _));
    }
}
