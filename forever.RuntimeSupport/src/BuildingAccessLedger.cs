/*
 * Defines the binary request for reading one builders or workers list of a building at a site,
 * plus the entry type returned for each principal. The constructor validates every field, and
 * Decode rebuilds queries through it, so encoded and decoded queries obey the same rules. Encode
 * writes a fixed 66-byte layout that Decode reads back by offset.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace forever.RuntimeSupport
{
    /// <summary>Bounded query: versioned building/site/list request plus a cursor.</summary>
    public sealed class BuildingAccessQuery
    {
        /// <summary>
        /// 1 version byte + four 16-byte GUIDs + 1 list byte = 66.
        /// </summary>
        public const int EncodedLength = 66;

        public Guid Id { get; }
        public Guid Building { get; }
        public Guid Site { get; }
        public BuildingAccessList List { get; }
        public Guid After { get; }
        public byte Version { get; }

        /// <summary>
        /// After may stay Guid.Empty; it is not validated. Versions 1 and 2 both use the same
        /// layout.
        /// </summary>
        public BuildingAccessQuery(Guid id, Guid building, Guid site, BuildingAccessList list, Guid after = default, byte version = 1)
        {
            if (id == Guid.Empty || building == Guid.Empty || site == Guid.Empty || building == site ||
                (list != BuildingAccessList.Builders && list != BuildingAccessList.Workers) || version is not 1 and not 2)
                throw new FormatException("building_access_query_invalid");
            Id = id;
            Building = building;
            Site = site;
            List = list;
            After = after;
            Version = version;
        }

        /// <summary>
        /// Layout is version at 0, Id at 1, Building at 17, Site at 33, List at 49 and After at
        /// 50–65.
        /// </summary>
        public byte[] Encode()
        {
            using var stream = new MemoryStream(EncodedLength);
            using var writer = new BinaryWriter(stream);
            writer.Write(Version); writer.Write(Id.ToByteArray()); writer.Write(Building.ToByteArray());
            writer.Write(Site.ToByteArray()); writer.Write((byte)List); writer.Write(After.ToByteArray());
            return stream.ToArray();
        }

        /// <summary>
        /// An unknown list byte is rejected by the constructor, not here.
        /// </summary>
        public static BuildingAccessQuery Decode(byte[] payload)
        {
            if (payload == null || payload.Length != EncodedLength) throw new FormatException("building_access_query_invalid");
            if (payload[0] is not 1 and not 2) throw new FormatException("building_access_query_version");
            // new Guid(bytes) reads the same byte layout that ToByteArray writes, so Encode and
            // Decode round-trip.
            return new BuildingAccessQuery(new Guid(new ReadOnlySpan<byte>(payload, 1, 16).ToArray()), new Guid(new ReadOnlySpan<byte>(payload, 17, 16).ToArray()),
                new Guid(new ReadOnlySpan<byte>(payload, 33, 16).ToArray()), (BuildingAccessList)payload[49], new Guid(new ReadOnlySpan<byte>(payload, 50, 16).ToArray()), payload[0]);
        }
    }

    public readonly struct BuildingAccessEntry
    {
        public Guid Principal { get; }
        public Guid Grant { get; }
        public string Name { get; }

        /// <summary>
        /// Grant defaults to Guid.Empty, and no argument is validated.
        /// </summary>
        public BuildingAccessEntry(Guid principal, string name, Guid grant = default)
        {
            Principal = principal;
            Name = name;
            Grant = grant;
        }
    }
}
