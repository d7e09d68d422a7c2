/*
 * Tests two areas: parsing the chat command that cycles a pool bot on a soak host, together with
 * the soak plan that schedules bot profiles, and the building access list frames. For access lists
 * they cover the query and page frames, the rules a page must keep, name cleaning, and how listed
 * principals build up across pages. Each test builds values directly, round-trips them through
 * Encode/Decode where there is a wire form, and checks the error or message that each broken rule
 * produces.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class BotAndAccessTests
{
    /// <summary>
    /// Builds a deterministic Guid whose first field is n and whose other fields are zero, so
    /// entries can be ordered and compared by number: G(2) comes before G(3).
    /// </summary>
    static Guid G(int n) => new(n, 0, 0, new byte[8]);
    /// <summary>
    /// Two distinct random ids, because a query whose building and site are the same Guid is
    /// refused.
    /// </summary>
    static readonly Guid Building = Guid.NewGuid(), Site = Guid.NewGuid();

    [Fact]
    public void CycleCommandParsesOnlyFromSoakHostsIntoPoolBotNames()
    {
        var profiles = new HashSet<string>(BotSoakPlan.DefaultProfiles);
        // Traced: issuer bothost0001 gives the host digits 0001 and slot 007 is appended, making
        // bot0001007; "CYCLE" and "WOOD" are matched without regard to case and lowercased; 30
        // minutes becomes 1800 seconds; and the error is empty on success.
        Assert.True(BotCycleCommand.TryParse(["bot", "CYCLE", "007", "WOOD", "30"], "bothost0001", profiles, _ => false, out var command, out var error));
        Assert.Equal(("bot0001007", "wood", 1800, ""), (command.BotName, command.Profile, command.Seconds, error));
        Assert.True(BotCycleCommand.IsPoolBot(command.BotName));
        // A pool bot name must keep the digit layout, so a letter in place of a digit fails, and a
        // host with only two digits is not a soak host.
        Assert.False(BotCycleCommand.IsPoolBot("botX001007"));
        Assert.False(BotCycleCommand.IsSoakHost("bothost01"));

        // Runs TryParse and returns only its error text; the stub reports bot0001002 as already
        // active, which the AlreadyActive case relies on.
        string Error(string issuer, params string[] args) { BotCycleCommand.TryParse(args, issuer, profiles, name => name == "bot0001002", out _, out var e); return e; }
        Assert.Equal(BotCycleCommand.Usage, Error("bothost0001", "bot", "list"));
        // The issuer is checked before the arguments: a non-soak issuer gets NotSoakHost even
        // though the command has no slot, profile or minutes.
        Assert.Equal(BotCycleCommand.NotSoakHost, Error("alice", "bot", "cycle"));
        Assert.Equal(BotCycleCommand.Usage, Error("bothost0001", "bot", "cycle", "1"));
        // A signed slot like "+5" and a slot of 101 are both refused, so the slot must be plain
        // digits within a bounded range.
        Assert.Equal(BotCycleCommand.InvalidSlot, Error("bothost0001", "bot", "cycle", "+5", "walk", "5"));
        Assert.Equal(BotCycleCommand.InvalidSlot, Error("bothost0001", "bot", "cycle", "101", "walk", "5"));
        Assert.Equal(BotCycleCommand.UnknownProfile, Error("bothost0001", "bot", "cycle", "1", "fly", "5"));
        // 1441 minutes is refused, which caps the length of a cycle.
        Assert.Equal(BotCycleCommand.InvalidMinutes, Error("bothost0001", "bot", "cycle", "1", "walk", "1441"));
        // Slot 2 from host 0001 resolves to bot0001002, which the stub reports as active.
        Assert.Equal(BotCycleCommand.AlreadyActive, Error("bothost0001", "bot", "cycle", "2", "walk", "5"));
    }

    [Fact]
    public void SoakPlanSchedulesProfilesWithDefaultsAndWraps()
    {
        // Entries are split on commas with surrounding spaces ignored; a profile may carry
        // ":minutes", and otherwise its default is used.
        var plan = new BotSoakPlan("walk, house,wood:5");
        var schedule = new List<(string, int)>();
        for (var i = 0; i < 4; i++) { schedule.Add((plan.Profile, plan.Minutes)); plan.Advance(); }
        // The defaults are 10 minutes for walk and 45 for house, wood keeps its explicit 5, and a
        // fourth Advance wraps back to the first entry.
        Assert.Equal(new[] { ("walk", 10), ("house", 45), ("wood", 5), ("walk", 10) }, schedule);
        // An empty plan, a profile written "chat : 5", a capitalised profile name (plans do not
        // lowercase, unlike the cycle command) and zero minutes are all refused.
        Assert.Throws<ArgumentException>(() => new BotSoakPlan(""));
        Assert.Throws<ArgumentException>(() => new BotSoakPlan("chat : 5"));
        Assert.Throws<ArgumentException>(() => new BotSoakPlan("Walk"));
        Assert.Throws<ArgumentException>(() => new BotSoakPlan("walk:0"));
        // BotName needs a host with digits, giving ArgumentException, and a slot of at least 1,
        // where 0 gives ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => BotSoakPlan.BotName("bothostabcd", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => BotSoakPlan.BotName("bothost0001", 0));
    }

    [Fact]
    public void AccessQueryAndPageRoundTripAndListPrincipals()
    {
        // A query carrying an After cursor G(1); the trailing 2 given to the constructor comes
        // back as Version after decoding.
        var query = new BuildingAccessQuery(Guid.NewGuid(), Building, Site, BuildingAccessList.Workers, G(1), 2);
        var copy = BuildingAccessQuery.Decode(query.Encode());
        Assert.Equal((query.Id, query.Building, query.Site, query.List, query.After, (byte)2), (copy.Id, copy.Building, copy.Site, copy.List, copy.After, copy.Version));

        // Entries each carry a grant G(9), which this query's form accepts; Lists is true only for
        // principals on the page and false for Guid.Empty.
        var page = new BuildingAccessPage(query, BuildingAccessStatus.Available, false, [new(G(2), "Ann", G(9)), new(G(3), "Bo", G(9))]);
        var decoded = BuildingAccessPage.Decode(page.Encode());
        Assert.Equal(new[] { "Ann", "Bo" }, decoded.Entries.Select(e => e.Name));
        Assert.Equal(G(9), decoded.Entries[1].Grant);
        Assert.True(decoded.Lists(G(3)));
        Assert.False(decoded.Lists(Guid.Empty));

        // SafeName drops angle brackets and control characters, cuts the result to 32 characters
        // (40 '€' become 32), keeps a valid surrogate pair while dropping a lone surrogate, and
        // maps null to an empty string.
        Assert.Equal("ab", BuildingAccessPage.SafeName("<a>\u0000b"));
        Assert.Equal(32, BuildingAccessPage.SafeName(new string('€', 40)).Length);
        Assert.Equal("x\U0001F600", BuildingAccessPage.SafeName("x\U0001F600\uD800"));
        Assert.Equal("", BuildingAccessPage.SafeName(null!));
    }

    [Fact]
    public void AccessFramesAndPagesRefuseBrokenRules()
    {
        var v1 = new BuildingAccessQuery(Guid.NewGuid(), Building, Site, BuildingAccessList.Builders);
        // The constructor itself enforces that building and site differ and that the list kind is
        // defined.
        Assert.Throws<FormatException>(() => new BuildingAccessQuery(Guid.NewGuid(), Building, Building, BuildingAccessList.Builders));
        Assert.Throws<FormatException>(() => new BuildingAccessQuery(Guid.NewGuid(), Building, Site, (BuildingAccessList)7));
        var bytes = v1.Encode();
        // The first byte holds the version, so changing it to 3 is refused with the version
        // message; 65 zero bytes are refused as well.
        bytes[0] = 3;
        Assert.Equal("building_access_query_version", Assert.Throws<FormatException>(() => BuildingAccessQuery.Decode(bytes)).Message);
        Assert.Throws<FormatException>(() => BuildingAccessQuery.Decode(new byte[65]));

        // Page rules: entries must be in strictly ascending Guid order; a grant is refused for
        // this query; names must already be safe rather than being cleaned; a "more" flag needs a
        // full page; an Unknown status may carry no entries; and the status must be defined.
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, BuildingAccessStatus.Available, false, [new(G(3), "a"), new(G(2), "b")]));
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, BuildingAccessStatus.Available, false, [new(G(3), "a", G(9))]));
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, BuildingAccessStatus.Available, false, [new(G(3), "<a>")]));
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, BuildingAccessStatus.Available, true, [new(G(3), "a")]));
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, BuildingAccessStatus.Unknown, false, [new(G(3), "a")]));
        Assert.Throws<FormatException>(() => new BuildingAccessPage(v1, (BuildingAccessStatus)9, false, []));
        // 32 entries with the "more" flag set form a valid full page and survive the round trip.
        var full = new BuildingAccessPage(v1, BuildingAccessStatus.Available, true, Enumerable.Range(1, 32).Select(i => new BuildingAccessEntry(G(i), "n" + i)));
        Assert.Equal(32, BuildingAccessPage.Decode(full.Encode()).Entries.Count);

        var encoded = new BuildingAccessPage(v1, BuildingAccessStatus.Available, false, [new(G(3), "a")]).Encode();
        // Decoding is strict about the whole frame: one extra trailing byte, a last byte set to
        // 0xff and a rewritten byte at a fixed offset are each refused rather than partly read.
        Assert.Throws<FormatException>(() => BuildingAccessPage.Decode(encoded.Concat(new byte[] { 0 }).ToArray()));
        encoded[^1] = 0xff;
        Assert.Throws<FormatException>(() => BuildingAccessPage.Decode(encoded));
        encoded[67] = 2;
        Assert.Throws<FormatException>(() => BuildingAccessPage.Decode(encoded));
    }

    [Fact]
    public void ListedPrincipalsResetOnAFirstPageOrAnotherScope()
    {
        var listed = new BuildingAccessListedPrincipals();
        var first = new BuildingAccessQuery(Guid.NewGuid(), Building, Site, BuildingAccessList.Builders);
        // A first page (no After) fills the set with G(1) to G(32); the continuation after G(32)
        // for the same building, site and list adds G(40), giving 33.
        listed.Observe(new BuildingAccessPage(first, BuildingAccessStatus.Available, true, Enumerable.Range(1, 32).Select(i => new BuildingAccessEntry(G(i), "n"))));
        var next = new BuildingAccessQuery(Guid.NewGuid(), Building, Site, BuildingAccessList.Builders, G(32));
        listed.Observe(new BuildingAccessPage(next, BuildingAccessStatus.Available, false, [new(G(40), "late")]));
        Assert.Equal(33, listed.Count);
        // An Unknown page for the same scope changes nothing, so G(40) stays listed.
        listed.Observe(new BuildingAccessPage(next, BuildingAccessStatus.Unknown, false, []));
        Assert.True(listed.Contains(G(40)));
        // A page for the Workers list is another scope, so the set is replaced by that page's
        // entries even though the page is a continuation.
        listed.Observe(new BuildingAccessPage(new BuildingAccessQuery(Guid.NewGuid(), Building, Site, BuildingAccessList.Workers, G(32)), BuildingAccessStatus.Available, false, [new(G(41), "w")]));
        Assert.False(listed.Contains(G(40)));
        Assert.True(listed.Contains(G(41)));
        // A first page with Unknown status clears the set to zero, because a first page always
        // starts over.
        listed.Observe(new BuildingAccessPage(first, BuildingAccessStatus.Unknown, false, []));
        Assert.Equal(0, listed.Count);
    }
}
