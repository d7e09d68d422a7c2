/*
 * Checks, encodes and decodes one page of an authority listing (principals with display names and,
 * for version 2 queries, grants), and gathers listed principals across the pages of one scope.
 * Decode reads the binary layout and then calls the constructor, so decoded pages and locally
 * built ones obey the same ordering, status and name rules. Encode writes the layout Decode reads.
 * BuildingAccessListedPrincipals.Observe takes successive pages, clears itself when a first page
 * or a different scope arrives, and Contains answers membership from what it has collected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport
{
    /// <summary>One bounded authority page of retained display names; names
    /// are telemetry only and never admit or deny a request.</summary>
    public sealed class BuildingAccessPage
    {
        /// <summary>
        /// A page may report more results only when it holds exactly this many entries.
        /// </summary>
        public const int MaxEntries = 32;
        public const int MaxNameBytes = 96;
        /// <summary>
        /// Largest frame Decode accepts: 69 header bytes plus 32 entries of 16 principal, 16 grant,
        /// 1 length and 96 name bytes, 69 + 32 × 129 = 4197.
        /// </summary>
        public const int MaxEncodedLength = 4197;
        /// <summary>
        /// Strict UTF-8 with no byte order mark: invalid bytes throw instead of becoming
        /// replacement characters, and Decode turns that into FormatException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>Validates one snapshot against its query; a short final page is
        /// the positive terminator, and empty pages require that absence.</summary>
        public BuildingAccessPage(BuildingAccessQuery query, BuildingAccessStatus status, bool hasMore, IEnumerable<BuildingAccessEntry> entries)
        {
            // Decode casts a raw byte to the status enum, so this range check is what refuses
            // values outside Available..Unknown.
            if (query == null || entries == null || status < BuildingAccessStatus.Available || status > BuildingAccessStatus.Unknown)
            { throw new FormatException("building_access_page_invalid"); }
            List<BuildingAccessEntry> checkedEntries = new List<BuildingAccessEntry>();
            Guid previous = query.After;
            foreach (BuildingAccessEntry entry in entries)
            {
                // Principals must be non-empty and strictly increasing, starting above the query's
                // After cursor, so duplicates and reordering are refused. A name must already
                // equal its SafeName form. A grant is required for version 2 queries and forbidden
                // for every other version.
                if (checkedEntries.Count >= MaxEntries || entry.Principal == Guid.Empty || entry.Principal.CompareTo(previous) <= 0 ||
                    entry.Name == null || SafeName(entry.Name) != entry.Name ||
                    (query.Version == 2 ? entry.Grant == Guid.Empty : entry.Grant != Guid.Empty))
                { throw new FormatException("building_access_page_invalid"); }
                previous = entry.Principal;
                checkedEntries.Add(entry);
            }
            // A non-Available status carries no entries and no continuation, and HasMore needs a
            // full page: 32 entries with hasMore passes, 31 entries with hasMore throws.
            if ((status != BuildingAccessStatus.Available && (checkedEntries.Count != 0 || hasMore)) ||
                (hasMore && checkedEntries.Count != MaxEntries))
            { throw new FormatException("building_access_page_invalid"); }
            Query = query;
            Status = status;
            HasMore = hasMore;
            Entries = new ReadOnlyCollection<BuildingAccessEntry>(checkedEntries);
        }

        public BuildingAccessQuery Query { get; }
        public BuildingAccessStatus Status { get; }
        public bool HasMore { get; }
        public IReadOnlyList<BuildingAccessEntry> Entries { get; }

        /// <summary>Whether this page positively contains the stable principal.</summary>
        public bool Lists(Guid principal)
        {
            if (principal == Guid.Empty) { return false; }
            foreach (BuildingAccessEntry entry in Entries)
            {
                if (entry.Principal == principal) { return true; }
            }
            return false;
        }

        /// <summary>Strips controls and angle-bracket markup, then obeys scalar and
        /// byte budgets without splitting glyphs.</summary>
        public static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            StringBuilder output = new StringBuilder();
            int bytes = 0;
            // At most 192 UTF-16 units are inspected, dropped ones included, so the work stays
            // bounded even when most of a long input is stripped.
            const int inspectedScalarLimit = MaxNameBytes * 2;
            for (int index = 0; index < name.Length && index < inspectedScalarLimit; index++)
            {
                char current = name[index];
                if (char.IsControl(current) || current == '<' || current == '>') { continue; }
                string scalar;
                if (char.IsHighSurrogate(current))
                {
                    // A high surrogate is kept only together with the low surrogate after it, so a
                    // supplementary character is never split. Lone surrogates of either kind are
                    // dropped.
                    if (index + 1 >= name.Length || !char.IsLowSurrogate(name[index + 1])) { continue; }
                    scalar = name.Substring(index, 2);
                    index++;
                }
                else if (char.IsLowSurrogate(current)) { continue; }
                else { scalar = current.ToString(); }
                int scalarBytes = Utf8.GetByteCount(scalar);
                // The loop stops at the first scalar that would go past 96 bytes instead of
                // skipping it, so the result is a prefix of the cleaned text. For example, 40
                // three-byte characters yield 32, exactly 96 bytes.
                if (bytes + scalarBytes > MaxNameBytes) { break; }
                output.Append(scalar);
                bytes += scalarBytes;
            }
            return output.ToString();
        }

        /// <summary>Encodes the prefixed query before exactly the requested entries.
        /// Each entry is principal, then grant for version 2 queries, then a length-prefixed name.</summary>
        public byte[] Encode()
        {
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output, Utf8, true))
            {
                writer.Write(Query.Encode());
                writer.Write((byte)Status);
                writer.Write(HasMore ? (byte)1 : (byte)0);
                // Count and name length each fit in one byte because the constructor limits a page
                // to 32 entries and a name to SafeName output of at most 96 bytes.
                writer.Write((byte)Entries.Count);
                foreach (BuildingAccessEntry entry in Entries)
                {
                    byte[] name = Utf8.GetBytes(entry.Name);
                    writer.Write(entry.Principal.ToByteArray());
                    if (Query.Version == 2) { writer.Write(entry.Grant.ToByteArray()); }
                    writer.Write((byte)name.Length);
                    writer.Write(name);
                }
                return output.ToArray();
            }
        }

        /// <summary>Decodes one complete answer; embedded NUL and invalid UTF-8 are
        /// rejected because this surface only carries plain display labels.</summary>
        public static BuildingAccessPage Decode(byte[] payload)
        {
            // 69 is the 66-byte query prefix read below plus the status, flags and count bytes of
            // an empty page.
            if (payload == null || payload.Length < 69 || payload.Length > MaxEncodedLength)
            { throw new FormatException("building_access_page_invalid"); }
            try
            {
                using (MemoryStream input = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(input, Utf8, true))
                {
                    BuildingAccessQuery query = BuildingAccessQuery.Decode(reader.ReadBytes(66));
                    BuildingAccessStatus statusValue = (BuildingAccessStatus)reader.ReadByte();
                    byte flags = reader.ReadByte();
                    int count = reader.ReadByte();
                    if (flags > 1 || count > MaxEntries) { throw new FormatException("building_access_page_invalid"); }
                    List<BuildingAccessEntry> entries = new List<BuildingAccessEntry>(count);
                    for (int index = 0; index < count; index++)
                    {
                        byte[] principal = reader.ReadBytes(16);
                        byte[] grant = query.Version == 2 ? reader.ReadBytes(16) : Array.Empty<byte>();
                        int length = reader.ReadByte();
                        if (principal.Length != 16 || (query.Version == 2 && grant.Length != 16) || length > MaxNameBytes)
                        { throw new FormatException("building_access_page_invalid"); }
                        byte[] nameBytes = reader.ReadBytes(length);
                        if (nameBytes.Length != length) { throw new FormatException("building_access_page_invalid"); }
                        // The strict decoder throws on invalid bytes, and that is caught below as
                        // ArgumentException. An embedded NUL decodes, but it is a control
                        // character, so the constructor's SafeName comparison refuses it.
                        entries.Add(new BuildingAccessEntry(new Guid(principal), Utf8.GetString(nameBytes), query.Version == 2 ? new Guid(grant) : Guid.Empty));
                    }
                    if (input.Position != input.Length) { throw new FormatException("building_access_page_invalid"); }
                    return new BuildingAccessPage(query, statusValue, flags != 0, entries);
                }
            }
            catch (IOException exception) { throw new FormatException("building_access_page_invalid", exception); }
            catch (ArgumentException exception) { throw new FormatException("building_access_page_invalid", exception); }
        }
    }

    /// <summary>Current authority view for one page of a holds or candidates cycle;
    /// answers for another scope or article never replace the retained one.</summary>
    public sealed class BuildingAccessListedPrincipals
    {
        public const int MaxPrincipals = 4096;
        private readonly HashSet<Guid> principals = new HashSet<Guid>();
        private Guid building;
        private Guid site;
        private BuildingAccessList list;
        public int Count { get { return principals.Count; } }

        /// <summary>Resets on first, mixed, or unavailable evidence and otherwise
        /// retains every listed principal for silent reconnect fallback.</summary>
        public void Observe(BuildingAccessPage page)
        {
            if (page == null) { throw new ArgumentNullException("page"); }
            BuildingAccessQuery query = page.Query;
            // An empty After cursor marks a first page, and a change of building, site or list
            // starts a new scope. Either case clears the set before this page is applied.
            if (query.After == Guid.Empty || query.Building != building || query.Site != site || query.List != list)
            {
                principals.Clear();
                building = query.Building;
                site = query.Site;
                list = query.List;
            }
            // A non-Available page adds nothing. On a continuation page of the same scope, the
            // principals already gathered stay.
            if (page.Status != BuildingAccessStatus.Available) { return; }
            foreach (BuildingAccessEntry entry in page.Entries)
            {
                // Past 4096 distinct principals, further ones are not recorded, so Contains
                // returns false for them.
                if (entry.Principal != Guid.Empty && principals.Count < MaxPrincipals) { principals.Add(entry.Principal); }
            }
        }

        /// <summary>Whether this bounded successful page positively listed them.</summary>
        public bool Contains(Guid principal)
        { return principal != Guid.Empty && principals.Contains(principal); }

        /// <summary>Clears after a different environment cannot safely share evidence.</summary>
        public void Clear() { principals.Clear(); building = site = Guid.Empty; list = default(BuildingAccessList); }
    }
}
