/*
 * Defines the binary wire format for a client's craft intent, together with its result and
 * acknowledgement payloads and a directory-backed retry journal for craft batches. An intent's Id
 * comes from NewId, using a millisecond time from IssueTime plus random bytes. Encode and Decode
 * allow exactly one byte form per intent: Decode parses and validates the payload, then re-encodes
 * it and rejects any payload that differs byte for byte. The result, acknowledgement and journal
 * types delegate to the building-intent classes. They add craft-specific checks and rename the
 * building exceptions to craft_ messages.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace forever.RuntimeSupport
{
    /// <summary>
    /// Network payload of a client craft intent. The recipe is identified
    /// by its runtime key.
    /// </summary>
    public sealed class CraftClientIntent
    {
        /// <summary>
        /// Must be non-empty, and its first six bytes must hold the millisecond of IssuedUtcTicks.
        /// Validate checks both.
        /// </summary>
        public Guid Id;
        /// <summary>
        /// DateTime ticks that must be a whole millisecond, no earlier than the Unix epoch.
        /// </summary>
        public long IssuedUtcTicks;
        /// <summary>
        /// Written as a single byte. Any byte value decodes, but Validate passes only Inventory or
        /// Worksite.
        /// </summary>
        public PlayerCraftContext Context;
        public Guid SiteId;
        public string Recipe = "";
        /// <summary>
        /// Empty selects wire version 1. A 64-character lowercase hex value selects version 2,
        /// which appends the hash.
        /// </summary>
        public string DefinitionHash = "";
        /// <summary>
        /// Must be between 1 and PlayerCraftCatalog.MaxCycles.
        /// </summary>
        public int Cycles;

        /// <summary>
        /// The only useful resolution of .NET's 100-nanosecond timestamps
        /// is the protocol's Unix millisecond. Truncating here prevents a
        /// client-local subtick instant from failing the server's canonical
        /// re-encoding check.
        /// </summary>
        public static long IssueTime(DateTime utc)
        {
            if (utc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("craft_intent_time_not_utc", "utc");
            // TicksPerMillisecond is 10,000. For example, ticks ending in 12345 lose 2345 and end
            // in 10000.
            long ticks = utc.Ticks;
            return ticks - (ticks % TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// Ids start with a 48-bit millisecond prefix copied from
        /// <see cref="IssuedUtcTicks"/>, followed by bytes from the platform
        /// cryptographic generator.
        /// </summary>
        private const long UnixEpochTicks = 621355968000000000L;
        /// <summary>
        /// 2^48 − 1, the largest value the six-byte Id prefix can hold.
        /// </summary>
        private const long MaxTimestampMilliseconds = 281474976710655L;

        /// <summary>
        /// Returns false instead of throwing, so Validate can report a bad time as
        /// craft_intent_invalid. Times before the epoch or off the millisecond never match.
        /// </summary>
        private static bool IdMatchesIssueTime(Guid id, long ticks)
        {
            if (ticks < UnixEpochTicks || ticks > DateTime.MaxValue.Ticks ||
                ticks % TimeSpan.TicksPerMillisecond != 0)
                return false;
            byte[] bytes = id.ToByteArray();
            long milliseconds = 0;
            // Reads the six bytes big-endian, with byte 0 most significant, in the same order
            // NewId writes them.
            for (int i = 0; i < 6; i++) milliseconds = (milliseconds << 8) | bytes[i];
            return milliseconds == (ticks - UnixEpochTicks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Takes the same tick preconditions that IdMatchesIssueTime checks, so a value returned by
        /// IssueTime is accepted.
        /// </summary>
        public static Guid NewId(long issuedUtcTicks)
        {
            if (issuedUtcTicks < UnixEpochTicks || issuedUtcTicks > DateTime.MaxValue.Ticks ||
                issuedUtcTicks % TimeSpan.TicksPerMillisecond != 0)
                throw new ArgumentOutOfRangeException("issuedUtcTicks", "craft_intent_time_invalid");
            long milliseconds = (issuedUtcTicks - UnixEpochTicks) / TimeSpan.TicksPerMillisecond;
            if (milliseconds > MaxTimestampMilliseconds)
                throw new ArgumentOutOfRangeException("issuedUtcTicks");
            byte[] bytes = new byte[16];
            long remainder = milliseconds;
            // Stores the milliseconds big-endian from index 5 downward. For example, 258 ms sets
            // bytes[4] to 1 and bytes[5] to 2, and bytes 0 to 3 stay 0.
            for (int i = 5; i >= 0; i--)
            {
                bytes[i] = (byte)remainder;
                remainder >>= 8;
            }
            Guid id;
            do
            {
                // Fills bytes 6 to 15 with cryptographic randomness and leaves the timestamp
                // prefix untouched.
                RandomNumberGenerator.Fill(bytes.AsSpan(6, RandomTailLength));
                id = new Guid(bytes);
            } while (id == Guid.Empty);
            return id;
        }

        /// <summary>
        /// Validates before writing anything, so an invalid intent never reaches the wire. The
        /// layout is: version byte, Id, ticks, context byte, SiteId, a ushort recipe length and the
        /// recipe bytes, Int32 cycles, and for version 2 a ushort hash length followed by the hash.
        /// </summary>
        public byte[] Encode()
        {
            Validate();
            byte[] recipe;
            // Utf8 throws on invalid text such as an unpaired surrogate, which is turned into
            // craft_intent_invalid here.
            try { recipe = Utf8.GetBytes(Recipe); }
            catch (EncoderFallbackException exception)
            { throw new FormatException("craft_intent_invalid", exception); }
            if (recipe.Length > ushort.MaxValue)
                throw new FormatException("craft_intent_invalid");
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, Utf8))
            {
                writer.Write((byte)(DefinitionHash.Length == 0 ? 1 : 2));
                writer.Write(Id.ToByteArray());
                writer.Write(IssuedUtcTicks);
                writer.Write((byte)Context);
                writer.Write(SiteId.ToByteArray());
                writer.Write((ushort)recipe.Length);
                writer.Write(recipe);
                writer.Write(Cycles);
                if (DefinitionHash.Length != 0)
                {
                    // The length is a character count. It equals the byte count because Validate
                    // allows only ASCII hex in the hash.
                    writer.Write((ushort)DefinitionHash.Length);
                    writer.Write(Utf8.GetBytes(DefinitionHash));
                }
                // Checked after writing, so a recipe that fits the ushort prefix can still be
                // refused here if the whole payload exceeds 1024 bytes.
                if (memory.Length > MaxLength)
                    throw new FormatException("craft_intent_invalid");
                return memory.ToArray();
            }
        }

        public static CraftClientIntent Decode(byte[] payload)
        {
            // The 48-byte minimum guarantees the fixed header fields can be read. A longer recipe
            // or a hash still needs the stream checks below.
            if (payload == null || payload.Length < MinLength || payload.Length > MaxLength)
                throw new FormatException("craft_intent_invalid");
            // EndOfStreamException is an IOException, and invalid UTF-8 raises
            // DecoderFallbackException, an ArgumentException. The catches at the end turn both
            // into craft_intent_invalid.
            try
            {
            using (MemoryStream memory = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(memory, Utf8))
            {
                byte version = reader.ReadByte();
                if (version != 1 && version != 2)
                    throw new FormatException("craft_intent_version");
                CraftClientIntent intent = new CraftClientIntent
                {
                    Id = new Guid(reader.ReadBytes(16)),
                    IssuedUtcTicks = reader.ReadInt64(),
                    Context = (PlayerCraftContext)reader.ReadByte(),
                    SiteId = new Guid(reader.ReadBytes(16))
                };
                int recipeLength = reader.ReadUInt16();
                byte[] recipe = reader.ReadBytes(recipeLength);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // the length is checked explicitly.
                if (recipe.Length != recipeLength)
                    throw new FormatException("craft_intent_invalid");
                intent.Recipe = Utf8.GetString(recipe);
                intent.Cycles = reader.ReadInt32();
                if (version == 2)
                {
                    // A version 2 payload must declare exactly 64 hash bytes.
                    if (reader.ReadUInt16() != 64)
                        throw new FormatException("craft_intent_invalid");
                    intent.DefinitionHash = Utf8.GetString(reader.ReadBytes(64));
                    // Non-ASCII bytes can decode to fewer than 64 characters, which this rejects.
                    // Validate then requires lowercase hex.
                    if (intent.DefinitionHash.Length != 64)
                        throw new FormatException("craft_intent_invalid");
                }
                // Any bytes left over after the last field reject the payload.
                if (memory.Position != memory.Length)
                    throw new FormatException("craft_intent_trailing");
                intent.Validate();
                // Re-encoding and comparing byte for byte makes every accepted payload the single
                // canonical encoding of the decoded intent.
                byte[] canonical = intent.Encode();
                if (!canonical.AsSpan().SequenceEqual(payload))
                    throw new FormatException("craft_intent_noncanonical");
                return intent;
            }
            }
            catch (IOException exception) { throw new FormatException("craft_intent_invalid", exception); }
            catch (ArgumentException exception) { throw new FormatException("craft_intent_invalid", exception); }
        }

        /// <summary>
        /// The hash is either empty or exactly 64 lowercase hex characters. Context must be
        /// Inventory or Worksite. Inventory requires SiteId to be Guid.Empty, and Worksite
        /// requires a non-empty SiteId. Cycles run from 1 to 10.
        /// </summary>
        private void Validate()
        {
            if (DefinitionHash == null) throw new FormatException("craft_intent_invalid");
            if (DefinitionHash.Length != 0 && DefinitionHash.Length != 64) throw new FormatException("craft_intent_invalid");
            foreach (char value in DefinitionHash)
                if ((value < '0' || value > '9') && (value < 'a' || value > 'f')) throw new FormatException("craft_intent_invalid");
            bool inventory = Context == PlayerCraftContext.Inventory;
            // Inventory must have an empty SiteId and Worksite a non-empty one. The recipe key
            // format and length are delegated to PlayerCraftCatalog.IsKey.
            if (Id == Guid.Empty || !IdMatchesIssueTime(Id, IssuedUtcTicks) ||
                (Context != PlayerCraftContext.Worksite && !inventory) ||
                (inventory != (SiteId == Guid.Empty)) ||
                !PlayerCraftCatalog.IsKey(Recipe, PlayerCraftRequest.MaxRecipeLength) ||
                Cycles < 1 || Cycles > PlayerCraftCatalog.MaxCycles)
                throw new FormatException("craft_intent_invalid");
        }

        /// <summary>
        /// 48 is 1 + 16 + 8 + 1 + 16 + 2 + 4, a version 1 intent with an empty recipe.
        /// </summary>
        public const int MinLength = 48;
        public const int MaxLength = 1024;
        private const int RandomTailLength = 10;
        /// <summary>
        /// Writes no byte-order mark and throws on invalid input instead of substituting
        /// replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }

    /// <summary>
    /// Travels inside a BuildingClientResult payload whose building and site fields are not set.
    /// </summary>
    public sealed class CraftClientIntentResult
    {
        public Guid Id;
        public string Reason = "";
        public bool Final;

        public byte[] Encode()
        {
            // A non-final "ok" is refused both here and in Decode.
            if (!Final && Reason == "ok") throw new FormatException("craft_result_unconfirmed");
            return new BuildingClientResult { Id = Id, Final = Final, Reason = Reason }.Encode();
        }

        public static CraftClientIntentResult Decode(byte[] payload)
        {
            BuildingClientResult result = BuildingClientResult.Decode(payload);
            // Requires empty Building and Site fields and rejects a non-final "ok". The payload
            // must also re-encode to identical bytes, which keeps craft results canonical as
            // intents are.
            if (result.Building != Guid.Empty || result.Site != Guid.Empty ||
                (!result.Final && result.Reason == "ok") ||
                !result.Encode().AsSpan().SequenceEqual(payload))
                throw new FormatException("craft_result_invalid");
            return new CraftClientIntentResult
            {
                Id = result.Id,
                Final = result.Final,
                Reason = result.Reason
            };
        }
    }

    /// <summary>
    /// Craft batches share the acknowledgement encoder of building intents.
    /// </summary>
    public static class CraftClientIntentAck
    {
        /// <summary>
        /// Runs the encoded payload back through BuildingClientAck.Decode and discards the ids, so
        /// a payload that decoder refuses surfaces here, at encode time.
        /// </summary>
        public static byte[] Encode(System.Collections.Generic.IReadOnlyList<Guid> ids)
        {
            byte[] payload = BuildingClientAck.Encode(ids);
            BuildingClientAck.Decode(payload);
            return payload;
        }

        public static Guid[] Decode(byte[] payload)
        {
            return BuildingClientAck.Decode(payload);
        }
    }

    /// <summary>
    /// Signals that the bounded request journal refused a record.
    /// </summary>
    public sealed class CraftRequestCapacityException : InvalidOperationException
    {
        /// <summary>
        /// Internal, so it is raised only by the wrappers in CraftRequestJournal.
        /// </summary>
        internal CraftRequestCapacityException(Exception inner)
            : base("craft_request_capacity", inner) { }
    }

    /// <summary>
    /// A snapshot of one journaled crafting batch.
    /// </summary>
    public sealed class CraftRequestRecord
    {
        /// <summary>
        /// Holds no state of its own; every property reads straight through to this record.
        /// </summary>
        private readonly BuildingRequestRecord record;

        internal CraftRequestRecord(BuildingRequestRecord record)
        {
            this.record = record;
        }

        public Guid Id { get { return record.Id; } }
        public bool IsTerminal { get { return record.IsTerminal; } }
        public bool IsConflicted { get { return record.IsConflicted; } }
        public byte[] RequestBytes { get { return record.RequestBytes; } }
        public byte[] ResponseBytes { get { return record.ResponseBytes; } }
        public byte[] ConflictingResponseBytes { get { return record.ConflictingResponseBytes; } }
    }

    /// <summary>
    /// Offline retry journal for crafting batches, kept in its own directory
    /// apart from the building request journal.
    /// </summary>
    public sealed class CraftRequestJournal : IDisposable
    {
        /// <summary>
        /// Default capacity passed to the underlying building journal.
        /// </summary>
        public const int MaximumRecords = 64;

        private readonly BuildingRequestJournal journal;

        public CraftRequestJournal(string root, BuildingRequestIdentity identity, int capacity = MaximumRecords)
        {
            // A capacity failure while opening the journal is reported under the craft exception
            // type as well.
            try { journal = new BuildingRequestJournal(root, identity, capacity, true); }
            catch (BuildingRequestCapacityException exception)
            { throw new CraftRequestCapacityException(exception); }
        }

        public static string DefaultDirectory()
        {
            // Uses the parent of the building journal's default directory. For example, D/x
            // becomes D/craft-requests.
            string userData = Path.GetDirectoryName(BuildingRequestJournal.DefaultDirectory());
            // Path.GetDirectoryName gives null or empty for a root or empty path, which is
            // reported as an IOException.
            if (string.IsNullOrEmpty(userData))
                throw new IOException("craft_request_user_directory_unavailable");
            return Path.Combine(userData, "craft-requests");
        }

        public static bool HasIdentity(string root, BuildingRequestIdentity identity)
        {
            return BuildingRequestJournal.HasIdentity(root, identity);
        }

        public static bool HasAnyIdentity(string root)
        {
            return BuildingRequestJournal.HasAnyIdentity(root);
        }

        /// <summary>
        /// Builds a new list each call and wraps every building record in a CraftRequestRecord.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<CraftRequestRecord> ReadAll()
        {
            System.Collections.Generic.List<CraftRequestRecord> records =
                new System.Collections.Generic.List<CraftRequestRecord>();
            foreach (BuildingRequestRecord record in journal.ReadAll())
                records.Add(new CraftRequestRecord(record));
            return records;
        }

        public bool Add(byte[] requestBytes)
        {
            // The boolean result comes unchanged from the building journal.
            return WithCapacity(() => journal.Add(requestBytes));
        }

        public bool RecordResult(byte[] responseBytes)
        {
            return WithCapacity(() => journal.RecordResult(responseBytes));
        }

        public void Acknowledge(Guid id)
        {
            // Wrapped in a lambda that returns true so that Acknowledge gets the same exception
            // translation.
            WithCapacity(() => { journal.Acknowledge(id); return true; });
        }

        public void Verify()
        {
            // Not routed through WithCapacity, so its exceptions keep their building names.
            journal.Verify();
        }

        public void Dispose()
        {
            journal.Dispose();
        }

        /// <summary>
        /// Capacity errors become CraftRequestCapacityException. The four listed messages are
        /// renamed by removing the 9-character "building_" prefix and adding "craft_", so
        /// building_request_conflict becomes craft_request_conflict. Every other exception
        /// propagates unchanged.
        /// </summary>
        private static bool WithCapacity(Func<bool> operation)
        {
            try { return operation(); }
            catch (BuildingRequestCapacityException exception)
            { throw new CraftRequestCapacityException(exception); }
            catch (InvalidOperationException exception) when (
                exception.Message == "building_request_conflict" ||
                exception.Message == "building_request_result_unknown" ||
                exception.Message == "building_request_result_conflict" ||
                exception.Message == "building_request_not_terminal")
            { throw new InvalidOperationException("craft_" + exception.Message.Substring("building_".Length), exception); }
        }
    }
}
