/*
 * Tests the on-disk journals that hold building and craft request frames for one identity until
 * their final results are acknowledged. A journal is opened on a directory for an identity. Add
 * stores a request frame, RecordResult attaches a result, ReadAll returns records in the order
 * they were added, and Acknowledge removes a record once it is terminal. The tests cover reopening
 * after dispose, duplicates and conflicts, capacity, binding to the identity, exclusive opening
 * and corruption checks.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class BuildingRequestJournalTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance of the class and so its own temporary directory, removed in
    /// Dispose.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid().ToString("N"));
    static readonly BuildingRequestIdentity Identity = Who("alice");

    /// <summary>
    /// Only the account changes between identities, so alice and bob share host, port, key and
    /// character.
    /// </summary>
    static BuildingRequestIdentity Who(string account) => new("Game.Example", 7777, new byte[32], account, new Guid("11111111-2222-3333-4444-555555555555"));
    /// <summary>
    /// Every call generates a new Site, so two requests built for the same id have different bytes.
    /// </summary>
    static byte[] Request(Guid id) => new BuildingClientRequest { Id = id, Action = BuildingClientAction.Deliver, Site = Guid.NewGuid() }.Encode();
    static byte[] Result(Guid id, bool final = true, string reason = "ok") => new BuildingClientResult { Id = id, Final = final, Reason = reason }.Encode();

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void BuildingJournalKeepsRequestsAcrossRestartUntilAcknowledged()
    {
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var request = Request(first);
        using (var journal = new BuildingRequestJournal(root, Identity, 4, false))
        {
            // Adding identical bytes again returns false instead of storing a second copy.
            Assert.True(journal.Add(request));
            Assert.False(journal.Add(request));
            Assert.True(journal.Add(Request(second)));
            // A non-final "busy" result does not make the record terminal; the first final result
            // does, and repeating the same final result returns false.
            Assert.False(journal.RecordResult(Result(first, final: false, reason: "busy")));
            Assert.True(journal.RecordResult(Result(first)));
            Assert.False(journal.RecordResult(Result(first)));
        }
        using (var reopened = new BuildingRequestJournal(root, Identity, 4, false))
        {
            // Records come back after reopening in the order they were added, with the exact
            // request bytes and terminal state kept.
            var records = reopened.ReadAll();
            Assert.Equal(new[] { first, second }, records.Select(r => r.Id));
            Assert.Equal(request, records[0].RequestBytes);
            Assert.True(records[0].IsTerminal);
            Assert.False(records[1].IsTerminal);
            // Only the terminal first record can be acknowledged; after that the second is the
            // only one left on the next open.
            reopened.Acknowledge(first);
            reopened.Verify();
        }
        // The journal is found per identity, so alice has one and bob does not.
        Assert.True(BuildingRequestJournal.HasIdentity(root, Identity));
        Assert.False(BuildingRequestJournal.HasIdentity(root, Who("bob")));
        Assert.True(BuildingRequestJournal.HasAnyIdentity(root));
        using var last = new BuildingRequestJournal(root, Identity, 4, false);
        Assert.Equal(second, Assert.Single(last.ReadAll()).Id);
    }

    [Fact]
    public void CraftJournalUsesCraftFramesAndCraftErrors()
    {
        long ticks = CraftClientIntent.IssueTime(DateTime.UtcNow);
        var intent = new CraftClientIntent { Id = CraftClientIntent.NewId(ticks), IssuedUtcTicks = ticks, Context = PlayerCraftContext.Inventory, Recipe = "plank", Cycles = 2 };
        using (var journal = new CraftRequestJournal(root, Identity))
        {
            Assert.True(journal.Add(intent.Encode()));
            // A craft journal refuses to acknowledge an intent without a final result, using craft
            // error messages, and rejects building request frames.
            Assert.Equal("craft_request_not_terminal", Assert.Throws<InvalidOperationException>(() => journal.Acknowledge(intent.Id)).Message);
            Assert.True(journal.RecordResult(new CraftClientIntentResult { Id = intent.Id, Final = true, Reason = "ok" }.Encode()));
            Assert.Throws<FormatException>(() => journal.Add(Request(Guid.NewGuid())));
        }
        using (var reopened = new CraftRequestJournal(root, Identity))
        {
            Assert.True(Assert.Single(reopened.ReadAll()).IsTerminal);
            reopened.Acknowledge(intent.Id);
            Assert.Empty(reopened.ReadAll());
        }
        // The default craft directory ends in forever/craft-requests and shares its parent with
        // the building journal's directory.
        Assert.EndsWith(Path.Combine("forever", "craft-requests"), CraftRequestJournal.DefaultDirectory());
        Assert.Equal(Path.GetDirectoryName(BuildingRequestJournal.DefaultDirectory()), Path.GetDirectoryName(CraftRequestJournal.DefaultDirectory()));
    }

    [Fact]
    public void ConflictsUnknownResultsAndCapacityAreRefused()
    {
        Guid id = Guid.NewGuid();
        // Capacity is 1, so one pending request fills the journal.
        using var journal = new BuildingRequestJournal(root, Identity, 1, false);
        journal.Add(Request(id));
        // The same id with different bytes is a conflict, not a duplicate.
        Assert.Equal("building_request_conflict", Assert.Throws<InvalidOperationException>(() => journal.Add(Request(id))).Message);
        Assert.Equal("building_request_result_unknown", Assert.Throws<InvalidOperationException>(() => journal.RecordResult(Result(Guid.NewGuid()))).Message);
        Assert.Equal("building_request_not_terminal", Assert.Throws<InvalidOperationException>(() => journal.Acknowledge(id)).Message);
        Assert.Throws<BuildingRequestCapacityException>(() => journal.Add(Request(Guid.NewGuid())));
        journal.RecordResult(Result(id));
        // A different final result for a terminal record throws but is still kept as
        // ConflictingResponseBytes, and the record is flagged as conflicted.
        Assert.Equal("building_request_result_conflict", Assert.Throws<InvalidOperationException>(() => journal.RecordResult(Result(id, reason: "not_owner"))).Message);
        var record = Assert.Single(journal.ReadAll());
        Assert.True(record.IsConflicted);
        Assert.Equal(Result(id, reason: "not_owner"), record.ConflictingResponseBytes);
        // Acknowledging frees the single slot, so a new request fits again.
        journal.Acknowledge(id);
        Assert.True(journal.Add(Request(Guid.NewGuid())));
    }

    [Fact]
    public void AnotherIdentitysOrADamagedJournalIsRefused()
    {
        using (var journal = new BuildingRequestJournal(root, Identity, 4, false)) journal.Add(Request(Guid.NewGuid()));
        var file = Directory.GetFiles(root, "*.journal").Single();
        using (var bob = new BuildingRequestJournal(root, Who("bob"), 4, false)) Assert.Empty(bob.ReadAll());
        // Copying alice's file under bob's scope name is refused, so the file's contents are bound
        // to the identity that wrote it and not only named after it.
        File.Copy(file, Path.Combine(root, Who("bob").Scope + ".journal"), true);
        Assert.Throws<InvalidDataException>(() => new BuildingRequestJournal(root, Who("bob"), 4, false));

        using var journal2 = new BuildingRequestJournal(root, Identity, 4, false);
        // A second open of the same identity fails while journal2 holds it.
        Assert.Throws<IOException>(() => new BuildingRequestJournal(root, Identity, 4, false));
        var bytes = File.ReadAllBytes(file);
        // Flipping one bit in the middle of the file is caught by Verify.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Throws<InvalidDataException>(() => journal2.Verify());
    }

    [Fact]
    public void AmbiguousReasonsAreCategorizedAsRetry()
    {
        // Null and "busy" reasons fall into Retry, while an unrecognised reason falls into Other.
        Assert.Equal(BuildingRefusalCategory.Retry, BuildingClientResultDetail.Categorize(null!));
        Assert.Equal(BuildingRefusalCategory.Retry, BuildingClientResultDetail.Categorize("busy"));
        Assert.Equal(BuildingRefusalCategory.Other, BuildingClientResultDetail.Categorize("strange"));
    }
}
