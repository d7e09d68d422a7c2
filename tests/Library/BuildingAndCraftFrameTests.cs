/*
 * Tests the binary frames exchanged for building and crafting: building requests in their four
 * versions, acks, results and refusal details, the hashed request identity scope, craft intents
 * and their results, player craft requests, catalogs and status, and resource plant requests. Each
 * frame is encoded and decoded back. Shape rules are checked on Encode, while version bytes,
 * trailing bytes and duplicates are checked on Decode, with the exact FormatException message
 * asserted where the code names one.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class BuildingAndCraftFrameTests
{
    /// <summary>
    /// Encodes and decodes once, so every check sees exactly what a receiver would parse.
    /// </summary>
    static BuildingClientRequest RoundTrip(BuildingClientRequest request) => BuildingClientRequest.Decode(request.Encode());

    [Fact]
    public void BuildingRequestsEncodeAsVersionsOneToFour()
    {
        Guid id = Guid.NewGuid(), building = Guid.NewGuid(), site = Guid.NewGuid(), principal = Guid.NewGuid();
        // A New request has no issue time and encodes as version 1, three bytes longer than
        // MinLength for the three-letter worksite "hut".
        var placed = new BuildingClientRequest { Id = id, Action = BuildingClientAction.New, Worksite = "hut", X = 1, Y = 2, Z = 3, Yaw = 90 };
        Assert.Equal(BuildingClientRequest.MinLength + 3, placed.Encode().Length);
        Assert.Equal((1, "hut", 90.0), (RoundTrip(placed).Version, RoundTrip(placed).Worksite, RoundTrip(placed).Yaw));
        // Adding IssuedUtcTicks to a Deliver request makes it version 2.
        var timed = new BuildingClientRequest { Id = id, Action = BuildingClientAction.Deliver, Site = site, IssuedUtcTicks = 5 };
        Assert.Equal((byte)2, RoundTrip(timed).Version);
        // With Snap set, the draft rounds X and Y to quarter steps and angles to 15-degree steps,
        // with midpoints going away from zero: 0.125 to 0.25, -0.125 to -0.25, pitch 7.5 to 15 and
        // yaw 100 to 105. Component requests are version 3.
        var component = new BuildingComponentDraft { Snap = true, Pitch = 7.5, Yaw = 100 }.Request(id, "wall", building, site, 0.125, -0.125, 1);
        component.IssuedUtcTicks = 9;
        var decoded = RoundTrip(component);
        Assert.Equal((3, 0.25, -0.25, 15.0, 105.0), (decoded.Version, decoded.X, decoded.Y, decoded.Pitch, decoded.Yaw));
        // A RevokeOrder carrying ExpectedGrant encodes as version 4 and keeps the expected grant
        // across the round trip.
        var revoke = new BuildingClientRequest { Id = id, Action = BuildingClientAction.RevokeOrder, Building = building, Site = site, Principal = principal, IssuedUtcTicks = 9, ExpectedGrant = Guid.NewGuid() };
        Assert.Equal(revoke.ExpectedGrant, RoundTrip(revoke).ExpectedGrant);
        Assert.Equal((byte)4, RoundTrip(revoke).Version);
    }

    [Fact]
    public void BuildingRequestsRefuseWrongShapesVersionsAndTrailingBytes()
    {
        var id = Guid.NewGuid();
        // Each action allows only its own fields. New may not carry a Site, Deliver may not carry
        // a position, Invite may not carry ExpectedGrant, a component pitch of 190 is out of
        // range, action 40 is undefined, and NaN coordinates are refused.
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = BuildingClientAction.New, Worksite = "hut", Site = Guid.NewGuid() }.Encode());
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = BuildingClientAction.Deliver, Site = Guid.NewGuid(), X = 1 }.Encode());
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = BuildingClientAction.Invite, Building = Guid.NewGuid(), Principal = Guid.NewGuid(), ExpectedGrant = Guid.NewGuid(), IssuedUtcTicks = 1 }.Encode());
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = BuildingClientAction.Component, Worksite = "wall", Pitch = 190, IssuedUtcTicks = 1 }.Encode());
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = (BuildingClientAction)40 }.Encode());
        Assert.Throws<FormatException>(() => new BuildingClientRequest { Id = id, Action = BuildingClientAction.New, Worksite = "hut", X = double.NaN }.Encode());
        var bytes = new BuildingClientRequest { Id = id, Action = BuildingClientAction.Deliver, Site = Guid.NewGuid(), IssuedUtcTicks = 5 }.Encode();
        // Rewriting a version 2 Deliver frame as version 1 leaves bytes the shorter version 1
        // shape does not read, so it fails as trailing; version 9 fails as an unknown version.
        bytes[0] = 1;
        Assert.Equal("building_request_trailing", Assert.Throws<FormatException>(() => BuildingClientRequest.Decode(bytes)).Message);
        bytes[0] = 9;
        Assert.Equal("building_request_version", Assert.Throws<FormatException>(() => BuildingClientRequest.Decode(bytes)).Message);
        var component = new BuildingClientRequest { Id = id, Action = BuildingClientAction.Component, Worksite = "wall", IssuedUtcTicks = 5 }.Encode();
        // A Component frame labelled version 2 is refused with the version message, because
        // components need version 3.
        component[0] = 2;
        Assert.Equal("building_request_version", Assert.Throws<FormatException>(() => BuildingClientRequest.Decode(component)).Message);
    }

    [Fact]
    public void AcksResultsAndDetailsRoundTripAndRefuseMalformedFrames()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // Acks round-trip a list of ids, and three ids take 50 bytes; an empty list is refused on
        // encode, while duplicate ids and a trailing byte are refused on decode.
        Assert.Equal(new[] { a, b }, BuildingClientAck.Decode(BuildingClientAck.Encode([a, b])));
        Assert.Equal(50, BuildingClientAck.Encode([a, b, Guid.NewGuid()]).Length);
        Assert.Throws<FormatException>(() => BuildingClientAck.Encode([]));
        Assert.Throws<FormatException>(() => BuildingClientAck.Decode(BuildingClientAck.Encode([a, a])));
        Assert.Throws<FormatException>(() => BuildingClientAck.Decode(BuildingClientAck.Encode([a]).Concat(new byte[1]).ToArray()));
        // The craft ack encodes and decodes an id list in the same way.
        Assert.Equal(new[] { a }, CraftClientIntentAck.Decode(CraftClientIntentAck.Encode([a])));

        var result = BuildingClientResult.Decode(new BuildingClientResult { Id = a, Final = true, Site = b, Reason = "ok" }.Encode());
        Assert.Equal((a, true, b, "ok"), (result.Id, result.Final, result.Site, result.Reason));
        // A result must carry a non-empty reason.
        Assert.Throws<FormatException>(() => new BuildingClientResult { Id = a, Reason = "" }.Encode());

        // A refusal detail carries the reason, category, blocker and one missing need listing
        // alternative items; an empty blocker is allowed and round-trips as empty.
        var detail = new BuildingClientResultDetail { Id = a, Reason = "missing_items", Category = BuildingRefusalCategory.Materials, Blocker = "gate" };
        detail.Missing.Add(new BuildingResultNeed { Tool = true, Count = 1, Items = { "Axe", "Stone Axe" } });
        var copy = BuildingClientResultDetail.Decode(detail.Encode());
        Assert.Equal(("missing_items", BuildingRefusalCategory.Materials, "gate", "Stone Axe"), (copy.Reason, copy.Category, copy.Blocker, copy.Missing[0].Items[1]));
        detail.Blocker = "";
        Assert.Equal("", BuildingClientResultDetail.Decode(detail.Encode()).Blocker);
        // Encode refuses the detail with a second need; after removing it, category 10 is refused
        // because it is undefined.
        detail.Missing.Add(new BuildingResultNeed { Tool = false, Count = 2, Items = { "log", "plank" } });
        Assert.Throws<FormatException>(() => detail.Encode());
        detail.Missing.RemoveAt(1);
        detail.Category = (BuildingRefusalCategory)10;
        Assert.Throws<FormatException>(() => detail.Encode());
        var bytes = copy.Encode();
        // Setting the first byte of an encoded detail to 2 is refused as an unknown detail
        // version.
        bytes[0] = 2;
        Assert.Equal("building_result_detail_version", Assert.Throws<FormatException>(() => BuildingClientResultDetail.Decode(bytes)).Message);

        // Categorize maps reason strings to categories: "ok" is None, "out_of_range" is Reach and
        // "component_host_missing" is Support.
        Assert.Equal(BuildingRefusalCategory.None, BuildingClientResultDetail.Categorize("ok"));
        Assert.Equal(BuildingRefusalCategory.Reach, BuildingClientResultDetail.Categorize("out_of_range"));
        Assert.Equal(BuildingRefusalCategory.Support, BuildingClientResultDetail.Categorize("component_host_missing"));
    }

    [Fact]
    public void RequestIdentityScopesByNormalisedHostAccountAndKey()
    {
        var character = Guid.NewGuid();
        // Host and account are trimmed and lowercased before hashing, so " Game.Example " with
        // "Alice" gives the same scope as "game.example" with "alice ".
        var one = new BuildingRequestIdentity(" Game.Example ", 7777, new byte[32], "Alice", character);
        Assert.Equal(one.Scope, new BuildingRequestIdentity("game.example", 7777, new byte[32], "alice ", character).Scope);
        // The port is part of the scope, which is 64 lowercase hex characters; the key must be
        // exactly 32 bytes, and port 0 is refused.
        Assert.NotEqual(one.Scope, new BuildingRequestIdentity("game.example", 7778, new byte[32], "alice", character).Scope);
        Assert.Matches("^[0-9a-f]{64}$", one.Scope);
        Assert.Throws<ArgumentException>(() => new BuildingRequestIdentity("game.example", 7777, new byte[31], "alice", character));
        Assert.Throws<ArgumentException>(() => new BuildingRequestIdentity("game.example", 0, new byte[32], "alice", character));
    }

    [Fact]
    public void CraftIntentsCarryTheirIssueTimeAndHaveOneCanonicalForm()
    {
        // IssueTime truncates to whole milliseconds: 12,345,678 ticks is 1234.5678 ms, which
        // becomes 1234 ms, or 12,340,000 ticks. Times that are not UTC are refused.
        Assert.Equal(12_340_000, CraftClientIntent.IssueTime(new DateTime(12_345_678, DateTimeKind.Utc)));
        Assert.Throws<ArgumentException>(() => CraftClientIntent.IssueTime(DateTime.Now));
        long ticks = CraftClientIntent.IssueTime(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        // The id comes from NewId with the same ticks as IssuedUtcTicks, and Context defaults to
        // Worksite, which is what the decoded frame reports.
        var intent = new CraftClientIntent { Id = CraftClientIntent.NewId(ticks), IssuedUtcTicks = ticks, SiteId = Guid.NewGuid(), Recipe = "plank", Cycles = 3, DefinitionHash = new string('a', 64) };
        var decoded = CraftClientIntent.Decode(intent.Encode());
        Assert.Equal((intent.Id, PlayerCraftContext.Worksite, "plank", 3, intent.DefinitionHash), (decoded.Id, decoded.Context, decoded.Recipe, decoded.Cycles, decoded.DefinitionHash));
        // An id made from a different millisecond than IssuedUtcTicks is refused, as is an
        // Inventory intent that names a site, and 11 cycles.
        Assert.Throws<FormatException>(() => new CraftClientIntent { Id = CraftClientIntent.NewId(ticks + TimeSpan.TicksPerMillisecond), IssuedUtcTicks = ticks, SiteId = Guid.NewGuid(), Recipe = "plank", Cycles = 1 }.Encode());
        Assert.Throws<FormatException>(() => new CraftClientIntent { Id = intent.Id, IssuedUtcTicks = ticks, Context = PlayerCraftContext.Inventory, SiteId = Guid.NewGuid(), Recipe = "plank", Cycles = 1 }.Encode());
        Assert.Throws<FormatException>(() => new CraftClientIntent { Id = intent.Id, IssuedUtcTicks = ticks, SiteId = Guid.NewGuid(), Recipe = "plank", Cycles = 11 }.Encode());
        // NewId itself refuses ticks that are not on a millisecond boundary.
        Assert.Throws<ArgumentOutOfRangeException>(() => CraftClientIntent.NewId(ticks + 1));
        var bytes = intent.Encode();
        // A trailing byte gives "craft_intent_trailing" and first byte 3 gives the version
        // message.
        Assert.Equal("craft_intent_trailing", Assert.Throws<FormatException>(() => CraftClientIntent.Decode(bytes.Concat(new byte[1]).ToArray())).Message);
        bytes[0] = 3;
        Assert.Equal("craft_intent_version", Assert.Throws<FormatException>(() => CraftClientIntent.Decode(bytes)).Message);

        var result = CraftClientIntentResult.Decode(new CraftClientIntentResult { Id = intent.Id, Final = true, Reason = "ok" }.Encode());
        Assert.True(result.Final);
        // A craft result must be Final to encode; decoding a building result that carries a Site
        // as a craft result is refused as invalid.
        Assert.Equal("craft_result_unconfirmed", Assert.Throws<FormatException>(() => new CraftClientIntentResult { Id = intent.Id, Reason = "ok" }.Encode()).Message);
        Assert.Equal("craft_result_invalid", Assert.Throws<FormatException>(() => CraftClientIntentResult.Decode(new BuildingClientResult { Id = intent.Id, Site = Guid.NewGuid(), Reason = "busy" }.Encode())).Message);
    }

    [Fact]
    public void PlayerCraftRequestsCatalogsStatusAndPlantRequests()
    {
        var site = Guid.NewGuid();
        var start = PlayerCraftRequest.Decode(new PlayerCraftRequest { Action = PlayerCraftAction.Start, SiteId = site, Recipe = "plank", Cycles = 2 }.Encode());
        Assert.Equal((PlayerCraftAction.Start, site, "plank", 2), (start.Action, start.SiteId, start.Recipe, start.Cycles));
        // A Cancel request with no site or recipe encodes to 23 bytes.
        Assert.Equal(23, new PlayerCraftRequest { Action = PlayerCraftAction.Cancel }.Encode().Length);
        // List with Inventory context must not name a site; more than 10 cycles and undefined
        // action 9 are refused.
        Assert.Throws<FormatException>(() => new PlayerCraftRequest { Action = PlayerCraftAction.List, Context = PlayerCraftContext.Inventory, SiteId = site }.Encode());
        Assert.Throws<FormatException>(() => new PlayerCraftRequest { Action = PlayerCraftAction.Start, SiteId = site, Recipe = "plank", Cycles = 11 }.Encode());
        Assert.Throws<FormatException>(() => new PlayerCraftRequest { Action = (PlayerCraftAction)9, SiteId = site }.Encode());

        // The recipe needs 2 logs per cycle with 3 owned and one saw with none owned, and yields 4
        // planks.
        var recipe = new PlayerCraftRecipeView { Id = "plank", SecondsPerCycle = 4,
            Inputs = { new PlayerCraftItem { Key = "log", Amount = 2, Owned = 3 } }, Tools = { new PlayerCraftItem { Key = "saw", Amount = 1, Owned = 0 } },
            Outputs = { new PlayerCraftItem { Key = "plank", Amount = 4 } } };
        var catalog = new PlayerCraftCatalog { Action = PlayerCraftAction.List, SiteId = site, WorksiteId = "bench", InventoryKnown = true, Recipes = { recipe }, DefinitionHash = new string('b', 64), CraftV2Available = true };
        var read = PlayerCraftCatalog.Decode(catalog.Encode());
        // With no Reason set, the decoded catalog reports Succeeded, and it keeps the worksite,
        // the owned counts and the CraftV2 flag.
        Assert.Equal(("bench", true, "plank", 3, true), (read.WorksiteId, read.Succeeded, read.Recipes[0].Id, read.Recipes[0].Inputs[0].Owned, read.CraftV2Available));
        // HasAll(1) fails only because the saw is unowned. Two cycles need 4 logs against 3 owned,
        // so logs are missing at 2 cycles, and owning one saw makes HasAll(1) true.
        Assert.False(recipe.HasAll(1));
        Assert.True(recipe.IsMissing(recipe.Tools[0], true, 1));
        Assert.True(recipe.IsMissing(recipe.Inputs[0], false, 2));
        recipe.Tools[0].Owned = 1;
        Assert.True(recipe.HasAll(1));
        // An item built outside the recipe, asking 5 with none owned, is not reported missing.
        Assert.False(recipe.IsMissing(new PlayerCraftItem { Key = "x", Amount = 5 }, false, 1));
        // Advertising CraftV2 needs a 64-character definition hash; with the hash restored, an
        // unknown inventory is still refused.
        catalog.CraftV2Available = true; catalog.DefinitionHash = "";
        Assert.Equal("craft_catalog_binding_invalid", Assert.Throws<FormatException>(() => catalog.Encode()).Message);
        catalog.DefinitionHash = new string('b', 64); catalog.InventoryKnown = false;
        Assert.Throws<FormatException>(() => catalog.Encode());
        // A failed Start catalog with a reason decodes with Succeeded false; an extra byte 3 on
        // that frame is refused with the version message.
        var v1 = new PlayerCraftCatalog { Action = PlayerCraftAction.Start, Reason = "missing_items", Context = PlayerCraftContext.Inventory }.Encode();
        Assert.False(PlayerCraftCatalog.Decode(v1).Succeeded);
        Assert.Equal("craft_catalog_version", Assert.Throws<FormatException>(() => PlayerCraftCatalog.Decode(v1.Concat(new byte[] { 3 }).ToArray())).Message);

        // Progress is elapsed over duration, so 3 of 4 seconds gives 0.75; a default status is
        // inactive with progress 0.
        var status = PlayerCraftStatus.Decode(new PlayerCraftStatus { Phase = PlayerCraftPhase.Working, JobId = Guid.NewGuid(), Recipe = "plank", ElapsedSeconds = 3, DurationSeconds = 4 }.Encode());
        Assert.True(status.Active);
        Assert.Equal(0.75f, status.Progress);
        Assert.False(new PlayerCraftStatus().Active);
        Assert.Equal(0f, new PlayerCraftStatus().Progress);
        // Undefined phase 8 and elapsed time beyond the duration are refused on encode.
        Assert.Throws<FormatException>(() => new PlayerCraftStatus { Phase = (PlayerCraftPhase)8 }.Encode());
        Assert.Throws<FormatException>(() => new PlayerCraftStatus { ElapsedSeconds = 5, DurationSeconds = 4 }.Encode());

        // Plant requests keep species and coordinates; an infinite Y is refused, and trailing
        // bytes and version 2 are refused on decode with their own messages.
        var plant = ResourcePlantRequest.Decode(new ResourcePlantRequest { Id = site, Species = "oak", X = 1.5, Z = -2 }.Encode());
        Assert.Equal((site, "oak", 1.5, -2.0), (plant.Id, plant.Species, plant.X, plant.Z));
        Assert.Throws<FormatException>(() => new ResourcePlantRequest { Id = site, Species = "oak", Y = double.PositiveInfinity }.Encode());
        var bytes = new ResourcePlantRequest { Id = site, Species = "oak" }.Encode();
        Assert.Equal("plant_request_trailing", Assert.Throws<FormatException>(() => ResourcePlantRequest.Decode(bytes.Concat(new byte[1]).ToArray())).Message);
        bytes[0] = 2;
        Assert.Equal("plant_request_version", Assert.Throws<FormatException>(() => ResourcePlantRequest.Decode(bytes)).Message);
    }
}
