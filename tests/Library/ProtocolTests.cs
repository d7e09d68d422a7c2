/*
 * Round-trips the feedback and globe wire formats and checks that encoders throw
 * InvalidDataException for invalid values. Submissions, history pages and results become JSON
 * bytes through FeedbackProtocol, and decoding refuses unknown members. A submission's SHA-256 hex
 * hash must survive a round trip. Globe snapshots carry a fixed-size terrain grid as base64
 * together with named markers.
 */
using System.Text;
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class ProtocolTests
{
    /// <summary>
    /// A minimal JPEG-shaped payload: start marker, two bytes, end marker; a broken variant later
    /// leaves out the end marker.
    /// </summary>
    static readonly string Jpeg = Convert.ToBase64String([0xFF, 0xD8, 1, 2, 0xFF, 0xD9]);
    static FeedbackSubmission Submission() => new() { Id = Guid.NewGuid(), Category = "Feature", SubmittedClientVersion = "1.2", Subject = "Bridge", Description = "Line one\nline two", ScreenshotBase64 = Jpeg };
    static FeedbackHistoryItem Item() => new() { Id = Guid.NewGuid(), Subject = "s", Category = "Bug", Status = "New", ImplementationStatus = "NotStarted" };

    [Fact]
    public void FeedbackSubmissionRoundTripsAndIsValidatedAndHashed()
    {
        var submission = Submission();
        var decoded = FeedbackProtocol.Decode(FeedbackProtocol.Encode(submission));
        Assert.Equal((submission.Id, "Line one\nline two"), (decoded.Id, decoded.Description));
        Assert.Equal(FeedbackProtocol.Hash(submission), FeedbackProtocol.Hash(decoded));
        Assert.Matches("^[0-9a-f]{64}$", FeedbackProtocol.Hash(submission));
        // Each mutation breaks one rule: empty id, lowercase category, blank subject or one with a
        // control character, an empty, non-JPEG or non-base64 screenshot, and system info over
        // 16000 characters.
        foreach (var broken in new Action<FeedbackSubmission>[] { s => s.Id = Guid.Empty, s => s.Category = "bug", s => s.Subject = " ", s => s.Subject = "a\u0007",
            s => s.ScreenshotBase64 = "", s => s.ScreenshotBase64 = Convert.ToBase64String([0xFF, 0xD8, 0, 0]), s => s.ScreenshotBase64 = "!!", s => s.SystemInfo = new string('x', 16001) })
        {
            var s = Submission(); broken(s);
            Assert.Throws<InvalidDataException>(() => FeedbackProtocol.Encode(s));
        }
        // An unknown JSON member makes decoding fail, and empty input raises InvalidDataException.
        Assert.ThrowsAny<Exception>(() => FeedbackProtocol.Decode(Encoding.UTF8.GetBytes("{\"Id\":\"" + Guid.NewGuid() + "\",\"Extra\":1}")));
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.Decode([]));
    }

    [Fact]
    public void FeedbackHistoryPagesAndResultsFollowTheirRules()
    {
        // An offset of 40 round-trips while 30 and 1000 are refused, and a request over 256 bytes
        // is refused when decoding.
        var request = FeedbackProtocol.DecodeHistoryRequest(FeedbackProtocol.EncodeHistoryRequest(new FeedbackHistoryRequest { RequestId = Guid.NewGuid(), Offset = 40 }));
        Assert.Equal(40, request.Offset);
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryRequest(new FeedbackHistoryRequest { RequestId = Guid.NewGuid(), Offset = 30 }));
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryRequest(new FeedbackHistoryRequest { RequestId = Guid.NewGuid(), Offset = 1000 }));
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.DecodeHistoryRequest(new byte[257]));

        // A page with HasMore must be full at 20 items and cannot sit at MaxHistoryOffset. An
        // error response carries no items, and items must have unique ids and known status names.
        var full = new FeedbackHistoryResponse { RequestId = Guid.NewGuid(), HasMore = true, Items = Enumerable.Range(0, 20).Select(_ => Item()).ToList() };
        Assert.Equal(20, FeedbackProtocol.DecodeHistoryResponse(FeedbackProtocol.EncodeHistoryResponse(full)).Items.Count);
        full.Offset = FeedbackProtocol.MaxHistoryOffset;
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryResponse(full));
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryResponse(new FeedbackHistoryResponse { RequestId = Guid.NewGuid(), HasMore = true, Items = [Item()] }));
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryResponse(new FeedbackHistoryResponse { RequestId = Guid.NewGuid(), Error = "busy", Items = [Item()] }));
        var twice = Item();
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryResponse(new FeedbackHistoryResponse { RequestId = Guid.NewGuid(), Items = [twice, twice] }));
        var odd = Item(); odd.Status = "Open";
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.EncodeHistoryResponse(new FeedbackHistoryResponse { RequestId = Guid.NewGuid(), Items = [odd] }));

        // A result carries either a stored id or an error; setting both fails.
        var id = Guid.NewGuid();
        Assert.True(FeedbackProtocol.DecodeResult(FeedbackProtocol.EncodeResult(new FeedbackResult { Id = id, Stored = true })).Stored);
        Assert.Equal("full", FeedbackProtocol.DecodeResult(FeedbackProtocol.EncodeResult(new FeedbackResult { Error = "full" })).Error);
        Assert.Throws<InvalidDataException>(() => FeedbackProtocol.DecodeResult(FeedbackProtocol.EncodeResult(new FeedbackResult { Id = id, Stored = true, Error = "x" })));
    }

    [Fact]
    public void GlobeSnapshotsCarryTerrainAndMarkers()
    {
        // Terrain must be exactly Width * Height * 3 bytes, or empty when an error is set, and it
        // travels as base64 in the JSON. Marker coordinates of 0.5 and 1e12 are refused, as is a
        // blank name.
        var snapshot = new GlobeSnapshot { Terrain = new byte[GlobeProtocol.Width * GlobeProtocol.Height * 3], Markers = { new GlobeMarker { X = 1, Y = 2, Z = 3, Settlement = true, Name = "Home" } } };
        snapshot.Terrain[5] = 9;
        var bytes = GlobeProtocol.Encode(snapshot);
        var decoded = GlobeProtocol.Decode(bytes);
        Assert.Equal((9, "Home", true), (decoded.Terrain[5], decoded.Markers[0].Name, decoded.Markers[0].Settlement));
        Assert.Contains(Convert.ToBase64String(snapshot.Terrain), Encoding.UTF8.GetString(bytes));
        Assert.Empty(GlobeProtocol.Decode(GlobeProtocol.Encode(new GlobeSnapshot { Error = "loading" })).Terrain);
        Assert.Throws<InvalidDataException>(() => GlobeProtocol.Encode(new GlobeSnapshot { Terrain = new byte[3] }));
        Assert.Throws<InvalidDataException>(() => GlobeProtocol.Encode(new GlobeSnapshot { Markers = { new GlobeMarker { X = 0.5, Name = "core" } } }));
        Assert.Throws<InvalidDataException>(() => GlobeProtocol.Encode(new GlobeSnapshot { Markers = { new GlobeMarker { X = 1e12, Name = "far" } } }));
        Assert.Throws<InvalidDataException>(() => GlobeProtocol.Encode(new GlobeSnapshot { Markers = { new GlobeMarker { X = 2, Name = " " } } }));
        Assert.ThrowsAny<Exception>(() => GlobeProtocol.Decode(Encoding.UTF8.GetBytes("{\"Terrain\":\"\",\"Markers\":[],\"Error\":\"\",\"More\":1}")));
    }
}
