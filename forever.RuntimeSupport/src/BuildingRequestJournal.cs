/*
 * Keeps a per-identity list of outstanding building or craft request frames on disk, so they can
 * be resent after going offline and matched to their results. A lock file held open for the
 * instance's lifetime keeps other openers out. The list lives in memory, and every mutating call
 * rewrites the whole file through Save, which appends a SHA-256 so Read can reject a torn or
 * altered file. Records move from pending (Add) to terminal (RecordResult with a final result) to
 * removed (Acknowledge). Each record's Id is always decoded again from its own request frame and
 * never stored separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace forever.RuntimeSupport
{
    /// <summary>Durable offline retry journal of building (or craft) request frames for one
    /// identity. Every change is on disk before the call returns; the file is replaced whole, so
    /// an interrupted write leaves the previous journal readable.</summary>
    public sealed class BuildingRequestJournal : IDisposable
    {
        /// <summary>
        /// Written first and checked on Read together with the craft flag and the fingerprint, so a
        /// file of another kind or identity is refused.
        /// </summary>
        private const string Magic = "forever.building-request-journal.v1";
        private const string Extension = ".journal";
        private readonly string path;
        private readonly BuildingRequestIdentity identity;
        private readonly int capacity;
        private readonly bool craft;
        /// <summary>
        /// Opened with FileShare.None on a sibling .lock file; a second journal for the same
        /// identity, in this or another process, cannot open it until Dispose.
        /// </summary>
        private readonly FileStream guard;
        /// <summary>
        /// In-memory copy of the file; every change to it is followed by a Save.
        /// </summary>
        private readonly List<BuildingRequestRecord> records;

        /// <summary>Opens, or creates, the journal of this identity under root; craft selects the
        /// craft frame decoders. The journal stays locked to this instance until Dispose.</summary>
        public BuildingRequestJournal(string root, BuildingRequestIdentity identity, int capacity, bool craft)
        {
            // Checked before any file is touched; a capacity below 1 would leave no room for even
            // one request.
            if (string.IsNullOrWhiteSpace(root) || identity == null || capacity < 1) { throw new ArgumentException("building_request_journal_invalid"); }
            this.identity = identity; this.capacity = capacity; this.craft = craft;
            Directory.CreateDirectory(root);
            path = PathFor(root, identity);
            // Locked before reading, so no other instance can rewrite the journal between this
            // read and this instance's first Save.
            guard = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // On any failure the lock is released before rethrowing, since no instance exists that
            // could Dispose it.
            try
            {
                records = File.Exists(path) ? Read() : new List<BuildingRequestRecord>();
                // A stored journal holding more records than the new capacity is refused rather
                // than truncated.
                if (records.Count > capacity) { throw new BuildingRequestCapacityException(); }
                // Writes an empty journal at once, so HasIdentity and HasAnyIdentity see this
                // identity from then on.
                if (!File.Exists(path)) { Save(); }
            }
            catch { guard.Dispose(); throw; }
        }

        /// <summary>The building journal's folder in the per-user state directory.</summary>
        public static string DefaultDirectory() { return Path.Combine(RuntimePaths.StateDirectory(), "building-requests"); }
        /// <summary>
        /// Only checks that the journal file exists; it neither opens nor verifies it.
        /// </summary>
        public static bool HasIdentity(string root, BuildingRequestIdentity identity) { return identity != null && File.Exists(PathFor(root, identity)); }
        public static bool HasAnyIdentity(string root) { return Directory.Exists(root) && Directory.EnumerateFiles(root, "*" + Extension).Any(); }
        /// <summary>Reasons after which the outcome of a request is not known: a missing reason (no
        /// answer arrived), so the request is kept and retried under its Id.</summary>
        public static bool IsAmbiguousReason(string reason) { return reason == ""; }

        /// <summary>
        /// Returns a copy, so callers cannot change the journal's own list.
        /// </summary>
        public IReadOnlyList<BuildingRequestRecord> ReadAll() { return records.ToArray(); }

        public bool Add(byte[] requestBytes)
        {
            // Example: adding the same bytes twice returns true, then false; a different frame
            // with the same Id throws. The duplicate check comes before the capacity check, so a
            // repeat still returns false when the journal is full.
            Guid id = RequestId(requestBytes);
            BuildingRequestRecord existing = records.Find(record => record.Id == id);
            if (existing != null)
            {
                if (existing.RequestBytes.AsSpan().SequenceEqual(requestBytes)) { return false; }
                throw new InvalidOperationException("building_request_conflict");
            }
            if (records.Count >= capacity) { throw new BuildingRequestCapacityException(); }
            // Stored without a response, so the record stays pending until RecordResult brings a
            // final result.
            records.Add(new BuildingRequestRecord(id, requestBytes, null));
            Save();
            return true;
        }

        /// <summary>True when a final result made its record terminal; false for a repeat or a
        /// result that is not final, which leaves the request waiting for its retry.</summary>
        public bool RecordResult(byte[] responseBytes)
        {
            // An unknown Id throws even for a result that is not final; a result that is not final
            // changes nothing and is not saved.
            Guid id = ResultId(responseBytes, out bool final);
            int index = records.FindIndex(record => record.Id == id);
            if (index < 0) { throw new InvalidOperationException("building_request_result_unknown"); }
            BuildingRequestRecord existing = records[index];
            if (!final) { return false; }
            // First final result: the record becomes terminal and is saved.
            if (!existing.IsTerminal)
            {
                records[index] = new BuildingRequestRecord(id, existing.RequestBytes, responseBytes);
                Save();
                return true;
            }
            // The same final result again is a harmless repeat.
            if (existing.ResponseBytes.AsSpan().SequenceEqual(responseBytes)) { return false; }
            // A different final result for a terminal record is kept as the conflicting response
            // and saved before the exception, so the conflict survives a restart; the first
            // response stays as recorded.
            records[index] = new BuildingRequestRecord(id, existing.RequestBytes, existing.ResponseBytes, responseBytes);
            Save();
            throw new InvalidOperationException("building_request_result_conflict");
        }

        public void Acknowledge(Guid id)
        {
            int index = records.FindIndex(record => record.Id == id);
            // An unknown Id is ignored, so acknowledging twice is harmless; a pending record
            // cannot be dropped this way.
            if (index < 0) { return; }
            if (!records[index].IsTerminal) { throw new InvalidOperationException("building_request_not_terminal"); }
            records.RemoveAt(index);
            Save();
        }

        /// <summary>Reads the stored journal again; throws when it is damaged, does not decode or
        /// belongs to another identity.</summary>
        public void Verify() { Read(); }

        /// <summary>
        /// Releases only the lock; every record is already on disk.
        /// </summary>
        public void Dispose() { guard.Dispose(); }

        private static string PathFor(string root, BuildingRequestIdentity identity) { return Path.Combine(root, identity.Scope + Extension); }

        /// <summary>
        /// The craft flag picks the decoder that reads the Id, so a journal must always be reopened
        /// with the flag it was created with; Read refuses a mismatch.
        /// </summary>
        private Guid RequestId(byte[] requestBytes)
        { return craft ? CraftClientIntent.Decode(requestBytes).Id : BuildingClientRequest.Decode(requestBytes).Id; }

        private Guid ResultId(byte[] responseBytes, out bool final)
        {
            if (craft) { CraftClientIntentResult result = CraftClientIntentResult.Decode(responseBytes); final = result.Final; return result.Id; }
            BuildingClientResult building = BuildingClientResult.Decode(responseBytes); final = building.Final; return building.Id;
        }

        /// <summary>Layout: magic, craft flag, identity fingerprint, record count, then per record
        /// the request, response and conflicting response frames (length -1 for none), and last
        /// the SHA-256 of everything before it.</summary>
        private void Save()
        {
            byte[] body;
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes, new UTF8Encoding(false, true), true))
            {
                // The fingerprint is written as raw bytes without a length, and Read takes back
                // exactly 32 bytes, so only a 32-byte fingerprint reopens.
                writer.Write(Magic); writer.Write(craft); writer.Write(identity.Fingerprint); writer.Write(records.Count);
                foreach (BuildingRequestRecord record in records)
                { WriteFrame(writer, record.RequestBytes); WriteFrame(writer, record.ResponseBytes); WriteFrame(writer, record.ConflictingResponseBytes); }
                // Flushed so the MemoryStream holds every byte before hashing; the hash covers the
                // whole body and becomes its last 32 bytes.
                writer.Flush();
                using (SHA256 sha = SHA256.Create()) { writer.Write(sha.ComputeHash(bytes.ToArray())); }
                body = bytes.ToArray();
            }
            // The full body goes to a .tmp file and is flushed to disk before being swapped in:
            // File.Replace swaps it over an existing journal, and File.Move is used for the first
            // save.
            string temporary = path + ".tmp";
            using (FileStream file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { file.Write(body, 0, body.Length); file.Flush(true); }
            if (File.Exists(path)) { File.Replace(temporary, path, null); }
            else { File.Move(temporary, path); }
        }

        private List<BuildingRequestRecord> Read()
        {
            byte[] body = File.ReadAllBytes(path);
            // Anything shorter than the 32-byte hash cannot be a journal.
            if (body.Length < 32) { throw new InvalidDataException("building_request_journal_damaged"); }
            using (SHA256 sha = SHA256.Create())
            {
                // The hash is checked before any parsing, so a torn or altered file fails here as
                // damaged.
                if (!sha.ComputeHash(body, 0, body.Length - 32).AsSpan().SequenceEqual(body.AsSpan(body.Length - 32)))
                { throw new InvalidDataException("building_request_journal_damaged"); }
            }
            // Truncated data (EndOfStreamException is an IOException) and invalid UTF-8 (which the
            // throwing encoding reports as an ArgumentException) both come out as a
            // damaged-journal InvalidDataException.
            try
            {
                // The reader stops before the hash, so the trailing-bytes check below sees only
                // the body.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(body, 0, body.Length - 32, false), new UTF8Encoding(false, true)))
                {
                    // A sound file of another identity, kind or format is reported as
                    // building_request_journal_identity rather than damaged.
                    if (reader.ReadString() != Magic || reader.ReadBoolean() != craft || !reader.ReadBytes(32).AsSpan().SequenceEqual(identity.Fingerprint))
                    { throw new InvalidDataException("building_request_journal_identity"); }
                    int count = reader.ReadInt32();
                    if (count < 0) { throw new InvalidDataException("building_request_journal_damaged"); }
                    List<BuildingRequestRecord> read = new List<BuildingRequestRecord>();
                    for (int index = 0; index < count; index++)
                    {
                        byte[] request = ReadFrame(reader), response = ReadFrame(reader), conflicting = ReadFrame(reader);
                        // The Id is derived again from the request frame; two records with one Id
                        // mean the file is damaged.
                        Guid id = RequestId(request);
                        if (read.Any(record => record.Id == id)) { throw new InvalidDataException("building_request_journal_damaged"); }
                        // A stored result must decode and answer the request it is stored with.
                        foreach (byte[] frame in new[] { response, conflicting })
                        {
                            if (frame != null && ResultId(frame, out _) != id)
                            { throw new InvalidDataException("building_request_journal_damaged"); }
                        }
                        read.Add(new BuildingRequestRecord(id, request, response, conflicting));
                    }
                    // Any bytes left after the last record are rejected.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) { throw new InvalidDataException("building_request_journal_damaged"); }
                    return read;
                }
            }
            catch (IOException exception) { throw new InvalidDataException("building_request_journal_damaged", exception); }
            catch (FormatException exception) { throw new InvalidDataException("building_request_journal_damaged", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("building_request_journal_damaged", exception); }
        }

        /// <summary>
        /// -1 marks a missing frame; otherwise a 4-byte length precedes the bytes. Example: a
        /// 10-byte frame takes 14 bytes, and a missing one takes 4.
        /// </summary>
        private static void WriteFrame(BinaryWriter writer, byte[] frame)
        { writer.Write(frame == null ? -1 : frame.Length); if (frame != null) { writer.Write(frame); } }

        private static byte[] ReadFrame(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // Lengths below -1 or above 4096 are rejected before anything is read or allocated.
            if (length < -1 || length > 4096) { throw new InvalidDataException("building_request_journal_damaged"); }
            if (length == -1) { return null; }
            byte[] frame = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // count is checked here.
            if (frame.Length != length) { throw new InvalidDataException("building_request_journal_damaged"); }
            return frame;
        }
    }
}
