/*
 * Defines the binary frames a building client exchanges: authenticated requests, acknowledgement
 * id lists, terminal results and their detailed explanations. It also holds client helpers: a
 * snapped component pose that builds Component requests, a per-session identity hashed into a
 * scope string, a journal capacity exception, and an immutable record of stored frames. Each codec
 * starts with a version byte, uses little-endian BinaryWriter/BinaryReader fields with strict
 * UTF-8, refuses trailing bytes, and turns end-of-stream and encoding failures into
 * FormatException. Request encoding and decoding both pass through the same Validate, so the
 * client and the decoder enforce one set of per-action shape rules.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace forever.RuntimeSupport
{
    /// <summary>One authenticated request; ticks are present exactly when the
    /// sender has a future edge clock that the server may enforce.</summary>
    public sealed class BuildingClientRequest
    {
        /// <summary>
        /// The smallest frame is version 1 with an empty worksite: version and action bytes, four
        /// 16-byte ids, a length byte and four doubles, 1 + 1 + 64 + 1 + 32 = 99.
        /// </summary>
        public const int MinLength = 99;
        public const int MaxLength = 267;
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public Guid Id;
        public Guid Building;
        public Guid Site;
        public Guid Principal;
        public Guid ExpectedGrant;
        public string Worksite = "";
        /// <summary>
        /// Zero means no clock. Decode refuses a present clock that is zero or negative, and
        /// Validate refuses negative values.
        /// </summary>
        public long IssuedUtcTicks;
        public BuildingClientAction Action;
        public double X;
        public double Y;
        public double Z;
        public double Yaw;
        public double Pitch;
        public double Roll;
        /// <summary>
        /// The version is derived, never stored. Component gives 3 first, then a non-empty
        /// ExpectedGrant gives 4, then ticks choose 1 (zero) or 2. A Revoke with a grant and ticks
        /// is therefore version 4.
        /// </summary>
        public byte Version { get { return Action == BuildingClientAction.Component ? (byte)3 : ExpectedGrant != Guid.Empty ? (byte)4 : IssuedUtcTicks == 0 ? (byte)1 : (byte)2; } }

        /// <summary>Encodes the exact versioned fields. Version 1 is retained only
        /// when no clock is present; component-host orientation bumps to version 3.</summary>
        public byte[] Encode()
        {
            // Validation runs before anything is written, so an invalid request never produces a
            // partial frame.
            Validate();
            byte[] text;
            // The strict encoder throws on lone surrogates, and that is reported as a request
            // format error.
            try { text = Utf8.GetBytes(Worksite); }
            catch (EncoderFallbackException exception) { throw new FormatException("building_request_invalid", exception); }
            if (text.Length > 128) { throw new FormatException("building_request_invalid"); }
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes, Utf8, true))
            {
                writer.Write(Version);
                writer.Write((byte)Action);
                writer.Write(Id.ToByteArray());
                writer.Write(Building.ToByteArray());
                writer.Write(Site.ToByteArray());
                writer.Write(Principal.ToByteArray());
                writer.Write((byte)text.Length);
                writer.Write(text);
                writer.Write(X);
                writer.Write(Y);
                writer.Write(Z);
                writer.Write(Yaw);
                // Ticks follow Yaw whenever they are non-zero. Validate demands positive ticks for
                // Component and for any request with a grant, so versions 2, 3 and 4 always carry
                // them and version 1 never does.
                if (IssuedUtcTicks != 0) { writer.Write(IssuedUtcTicks); }
                // Pitch and Roll, or the grant, come last, so the versioned layouts differ only in
                // their tail.
                if (Version == 3) { writer.Write(Pitch); writer.Write(Roll); }
                if (Version == 4) { writer.Write(ExpectedGrant.ToByteArray()); }
                return bytes.ToArray();
            }
        }

        /// <summary>Decodes exactly one versioned frame; trailing bytes and non-finite
        /// pose data are refused before any caller can reinterpret host support.</summary>
        public static BuildingClientRequest Decode(byte[] payload)
        {
            if (payload == null || payload.Length < MinLength || payload.Length > MaxLength)
            { throw new FormatException("building_request_invalid"); }
            try
            {
                using (MemoryStream bytes = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(bytes, Utf8, true))
                {
                    byte version = reader.ReadByte();
                    if (version < 1 || version > 4) { throw new FormatException("building_request_version"); }
                    // The action byte is cast unchecked here. Validate's shape table rejects any
                    // action it does not list.
                    BuildingClientRequest value = new BuildingClientRequest
                    {
                        Action = (BuildingClientAction)reader.ReadByte(),
                        Id = new Guid(reader.ReadBytes(16)),
                        Building = new Guid(reader.ReadBytes(16)),
                        Site = new Guid(reader.ReadBytes(16)),
                        Principal = new Guid(reader.ReadBytes(16))
                    };
                    int length = reader.ReadByte();
                    if (length > 128) { throw new FormatException("building_request_invalid"); }
                    byte[] text = reader.ReadBytes(length);
                    if (text.Length != length) { throw new FormatException("building_request_invalid"); }
                    value.Worksite = Utf8.GetString(text);
                    value.X = reader.ReadDouble();
                    value.Y = reader.ReadDouble();
                    value.Z = reader.ReadDouble();
                    value.Yaw = reader.ReadDouble();
                    if (version >= 2)
                    {
                        value.IssuedUtcTicks = reader.ReadInt64();
                        // A present clock must be positive, so a version 2 frame cannot carry the
                        // zero that means no clock.
                        if (value.IssuedUtcTicks <= 0) { throw new FormatException("building_request_invalid"); }
                    }
                    if (version == 3) { value.Pitch = reader.ReadDouble(); value.Roll = reader.ReadDouble(); }
                    if (version == 4) { value.ExpectedGrant = new Guid(reader.ReadBytes(16)); }
                    // Re-deriving the version from the decoded fields refuses frames whose header
                    // disagrees with their content. For example, a version 2 frame with the
                    // Component action fails, because Component requires version 3.
                    if (value.Version != version) { throw new FormatException("building_request_version"); }
                    if (bytes.Position != bytes.Length) { throw new FormatException("building_request_trailing"); }
                    // Validate is shared with Encode, so a decoded request meets the same shape
                    // rules as one the client builds.
                    value.Validate();
                    return value;
                }
            }
            catch (IOException exception) { throw new FormatException("building_request_invalid", exception); }
            catch (ArgumentException exception) { throw new FormatException("building_request_invalid", exception); }
        }

        private void Validate()
        {
            // Every request needs a non-empty id, a non-negative clock, a non-null worksite and
            // finite pose values. NaN or infinity in any of the six pose fields is refused.
            if (Id == Guid.Empty || IssuedUtcTicks < 0 || Worksite == null ||
                !Finite(X) || !Finite(Y) || !Finite(Z) || !Finite(Yaw) || !Finite(Pitch) || !Finite(Roll))
            { throw new FormatException("building_request_invalid"); }
            // Pitch and Roll may be non-zero only for Component. An expected grant is allowed only
            // together with a clock and only on Revoke or RevokeOrder.
            if (Action != BuildingClientAction.Component && (Pitch != 0 || Roll != 0)
                || ExpectedGrant != Guid.Empty && (IssuedUtcTicks == 0 || Action != BuildingClientAction.Revoke && Action != BuildingClientAction.RevokeOrder))
            { throw new FormatException("building_request_invalid"); }
            bool key = PlayerCraftCatalog.IsKey(Worksite, 128);
            bool none = Worksite.Length == 0;
            bool zero = X == 0 && Y == 0 && Z == 0 && Yaw == 0;
            // Each action fixes which of Building, Site and Principal must be set and whether the
            // worksite and pose must be empty. Deliver, Cancel and Demolish need only Site, no
            // worksite and a zero pose. Invite and Revoke need Building and Principal, and Order
            // and RevokeOrder need all three. Component leaves Building and Site unchecked here
            // but needs a clock, no principal, a worksite key, and Pitch and Roll within ±180. Any
            // unlisted action yields false.
            bool shape = Action == BuildingClientAction.New ? Building == Guid.Empty && Site == Guid.Empty && Principal == Guid.Empty && key
                : Action == BuildingClientAction.Extend ? Building != Guid.Empty && Site == Guid.Empty && Principal == Guid.Empty && key
                : Action == BuildingClientAction.Deliver || Action == BuildingClientAction.Cancel || Action == BuildingClientAction.Demolish ? Building == Guid.Empty && Site != Guid.Empty && Principal == Guid.Empty && none && zero
                : Action == BuildingClientAction.Invite || Action == BuildingClientAction.Revoke ? Building != Guid.Empty && Site == Guid.Empty && Principal != Guid.Empty && none && zero
                : Action == BuildingClientAction.Order || Action == BuildingClientAction.RevokeOrder ? Building != Guid.Empty && Site != Guid.Empty && Principal != Guid.Empty && none && zero
                : Action == BuildingClientAction.Upgrade ? Building == Guid.Empty && Site != Guid.Empty && Principal == Guid.Empty && key && zero
                : Action == BuildingClientAction.Component && IssuedUtcTicks > 0 && Principal == Guid.Empty && key && Math.Abs(Pitch) <= 180 && Math.Abs(Roll) <= 180;
            if (!shape) { throw new FormatException("building_request_invalid"); }
        }

        private static bool Finite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>Request identities whose requested status reports are handled.</summary>
    public static class BuildingClientAck
    {
        public const int MaxIds = 64;
        public static byte[] Encode(System.Collections.Generic.IReadOnlyList<Guid> ids)
        {
            // Between 1 and 64 non-empty ids are accepted, so the count fits its byte.
            if (ids == null || ids.Count == 0 || ids.Count > MaxIds) { throw new FormatException("building_ack_invalid"); }
            // Layout is version byte 1, a count byte, then 16 bytes per id. Three ids make 2 + 48
            // = 50 bytes.
            byte[] output = new byte[2 + 16 * ids.Count]; output[0] = 1; output[1] = (byte)ids.Count;
            for (int index = 0; index < ids.Count; index++)
            {
                if (ids[index] == Guid.Empty) { throw new FormatException("building_ack_invalid"); }
                Buffer.BlockCopy(ids[index].ToByteArray(), 0, output, 2 + 16 * index, 16);
            }
            return output;
        }
        public static Guid[] Decode(byte[] payload)
        {
            // The exact-length test ties the frame to its count byte: a count of 2 requires
            // exactly 34 bytes.
            if (payload == null || payload.Length < 2 + 16 || payload[0] != 1 || payload[1] == 0 || payload[1] > MaxIds || payload.Length != 2 + 16 * payload[1])
            { throw new FormatException("building_ack_invalid"); }
            Guid[] output = new Guid[payload[1]]; var seen = new System.Collections.Generic.HashSet<Guid>();
            for (int index = 0; index < output.Length; index++)
            {
                byte[] raw = new byte[16]; Buffer.BlockCopy(payload, 2 + 16 * index, raw, 0, 16); output[index] = new Guid(raw);
                // Empty and repeated ids are refused, so every decoded id is distinct.
                if (output[index] == Guid.Empty || !seen.Add(output[index])) { throw new FormatException("building_ack_invalid"); }
            }
            return output;
        }
    }

    /// <summary>Exact authoritative result, including the nullable relation known
    /// at its proven commit boundary; null relation is valid and cannot be guessed.</summary>
    public sealed class BuildingClientResult
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public Guid Id;
        public bool Final;
        public Guid Building;
        public Guid Site;
        public string Reason = "";

        public byte[] Encode()
        {
            // A null Reason encodes as empty and then fails the length test, so every result
            // carries 1 to 128 reason bytes.
            byte[] text = Utf8.GetBytes(Reason ?? ""); if (Id == Guid.Empty || text.Length == 0 || text.Length > 128) { throw new FormatException("building_result_invalid"); }
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes, Utf8, true))
            { writer.Write((byte)1); writer.Write(Id.ToByteArray()); writer.Write(Final); writer.Write(Building.ToByteArray()); writer.Write(Site.ToByteArray()); writer.Write((byte)text.Length); writer.Write(text); return bytes.ToArray(); }
        }

        public static BuildingClientResult Decode(byte[] payload)
        {
            // 52 is the fixed 51 bytes (version, id, final flag, building, site, length) plus at
            // least one reason byte.
            if (payload == null || payload.Length < 52 || payload.Length > 180) { throw new FormatException("building_result_invalid"); }
            try
            {
                using (MemoryStream bytes = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(bytes, Utf8, true))
                {
                    if (reader.ReadByte() != 1) { throw new FormatException("building_result_version"); }
                    // ReadBoolean treats any non-zero byte as true.
                    BuildingClientResult value = new BuildingClientResult { Id = new Guid(reader.ReadBytes(16)), Final = reader.ReadBoolean(), Building = new Guid(reader.ReadBytes(16)), Site = new Guid(reader.ReadBytes(16)) };
                    int length = reader.ReadByte(); if (length == 0 || length > 128) { throw new FormatException("building_result_invalid"); }
                    // The short-read, trailing-byte and empty-id checks all run before the reason
                    // text is decoded.
                    byte[] text = reader.ReadBytes(length); if (text.Length != length || bytes.Position != bytes.Length || value.Id == Guid.Empty) { throw new FormatException("building_result_invalid"); }
                    value.Reason = Utf8.GetString(text); return value;
                }
            }
            catch (IOException exception) { throw new FormatException("building_result_invalid", exception); }
            catch (ArgumentException exception) { throw new FormatException("building_result_invalid", exception); }
        }
    }

    /// <summary>One bounded retained deficit; only a tool is intentionally untouched
    /// by deposit completion.</summary>
    public sealed class BuildingResultNeed
    {
        /// <summary>
        /// A tool need may list up to MaxItems alternatives, while any other need names exactly one
        /// item. Both codec directions require a positive Count.
        /// </summary>
        public bool Tool;
        public int Count;
        public readonly System.Collections.Generic.List<string> Items = new System.Collections.Generic.List<string>();
    }

    /// <summary>Client-only explanation attached beside the compact category;
    /// unknown reasons still retain their generic row, and retention cannot admit.</summary>
    public sealed class BuildingClientResultDetail
    {
        public const byte Version = 1;
        public const int MaxNeeds = 16;
        public const int MaxItems = 8;
        public const int MaxKeyBytes = 64;
        public const int MaxReasonBytes = 128;
        public const int MaxPayload = 4096;
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public Guid Id;
        public string Reason = "";
        public BuildingRefusalCategory Category;
        public string Blocker = "";
        public readonly System.Collections.Generic.List<BuildingResultNeed> Missing = new System.Collections.Generic.List<BuildingResultNeed>();
        public byte[] Encode()
        {
            // Category values above 9 are refused in both directions, and the reason must be a
            // non-empty key of at most 128 bytes.
            if (Id == Guid.Empty || !IsKey(Reason, MaxReasonBytes) || (byte)Category > 9 || Missing.Count > MaxNeeds) { throw new FormatException("building_result_detail_invalid"); }
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes, Utf8, true))
            {
                // Frame layout: version, id, length-prefixed reason key, category byte and need
                // count. Each need then adds a boolean, a 4-byte count, an item count and its item
                // keys.
                writer.Write(Version); writer.Write(Id.ToByteArray()); WriteKey(writer, Reason); writer.Write((byte)Category); writer.Write((byte)Missing.Count);
                foreach (BuildingResultNeed need in Missing)
                {
                    if (need == null || need.Count <= 0 || need.Items.Count == 0 || need.Items.Count > MaxItems || (!need.Tool && need.Items.Count != 1)) { throw new FormatException("building_result_detail_invalid"); }
                    writer.Write(need.Tool); writer.Write(need.Count); writer.Write((byte)need.Items.Count);
                    foreach (string item in need.Items) { if (!IsKey(item, MaxKeyBytes, true)) { throw new FormatException("building_result_detail_invalid"); } WriteKey(writer, item); }
                }
                // The blocker has no presence marker. It is written only when non-empty, and
                // Decode reads it only if bytes remain after the last need.
                if (!string.IsNullOrEmpty(Blocker))
                {
                    if (!IsKey(Blocker, MaxKeyBytes)) { throw new FormatException("building_result_detail_invalid"); }
                    WriteKey(writer, Blocker);
                }
                return bytes.ToArray();
            }
        }
        public static BuildingClientResultDetail Decode(byte[] payload)
        {
            if (payload == null || payload.Length < 20 || payload.Length > MaxPayload) { throw new FormatException("building_result_detail_invalid"); }
            try { using (MemoryStream bytes = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(bytes, Utf8, true)) { if (reader.ReadByte() != Version) { throw new FormatException("building_result_detail_version"); }
                BuildingClientResultDetail result = new BuildingClientResultDetail { Id = new Guid(reader.ReadBytes(16)) };
                result.Reason = ReadKey(reader, MaxReasonBytes); byte category = reader.ReadByte(); if (category > 9) { throw new FormatException("building_result_detail_invalid"); } result.Category = (BuildingRefusalCategory)category; int needs = reader.ReadByte();
                if (needs > MaxNeeds) { throw new FormatException("building_result_detail_invalid"); }
                // Each need is read as its tool flag, then its 4-byte count, then its item count,
                // matching the order Encode writes them.
                for (int needIndex = 0; needIndex < needs; needIndex++) { BuildingResultNeed need = new BuildingResultNeed { Tool = reader.ReadBoolean(), Count = reader.ReadInt32() }; int items = reader.ReadByte();
                    if (need.Count <= 0 || items == 0 || items > MaxItems || (!need.Tool && items != 1)) { throw new FormatException("building_result_detail_invalid"); }
                    for (int itemIndex = 0; itemIndex < items; itemIndex++) { need.Items.Add(ReadKey(reader, MaxKeyBytes, true)); }
                    result.Missing.Add(need);
                }
                if (bytes.Position < bytes.Length) { result.Blocker = ReadKey(reader, MaxKeyBytes); }
                if (bytes.Position != bytes.Length || result.Id == Guid.Empty) { throw new FormatException("building_result_detail_invalid"); } return result; } }
            catch (IOException exception) { throw new FormatException("building_result_detail_invalid", exception); }
            catch (ArgumentException exception) { throw new FormatException("building_result_detail_invalid", exception); }
        }

        /// <summary>Mirrors the host's closed refusal vocabulary for safe display only.</summary>
        public static BuildingRefusalCategory Categorize(string reason)
        {
            // Null is treated as an empty reason, which falls through to the default branch.
            switch (reason ?? "")
            {
                case "ok": return BuildingRefusalCategory.None;
                case "missing_items": case "nothing_to_deliver": case "no_consignment": return BuildingRefusalCategory.Materials;
                case "missing_tool": return BuildingRefusalCategory.Tools;
                case "out_of_range": case "position_unknown": case "construction_actor_inside_footprint": case "construction_unreachable": case "construction_reachability_unavailable": return BuildingRefusalCategory.Reach;
                case "not_owner": case "construction_not_permitted": case "construction_order_missing": case "construction_grant_changed": case "construction_invitation_missing": case "component_host_foreign_building": case "public_work_requires_settlement": case "construction_order_required": case "building_owner_unknown": case "construction_ownership_unavailable": return BuildingRefusalCategory.Rights;
                case "construction_collision_unavailable": case "occupied": case "construction_terrain_unavailable": case "construction_region_mismatch": case "component_orientation_invalid": case "construction_terrain_contact_invalid": case "construction_terrain_contact_unavailable": return BuildingRefusalCategory.Placement;
                case "construction_foundation_unavailable": case "component_has_dependents": case "building_component_cycle": case "component_host_missing": case "component_not_attached": case "construction_foundation_required": case "component_host_incomplete": return BuildingRefusalCategory.Support;
                case "construction_definition_invalid": case "construction_component_required": case "building_component_inactive": case "construction_definition_mismatch": case "component_upgrade_unsupported": case "authority_unavailable": case "construction_component_classification_unavailable": case "building_component_version_unsupported": return BuildingRefusalCategory.Incompatible;
                // An unlisted reason becomes Retry when the request journal classifies it as
                // ambiguous or it signals load (busy, rate_limited, building_intent_backpressure).
                // Everything else is Other, so an unknown reason still gets a category.
                default: return BuildingRequestJournal.IsAmbiguousReason(reason ?? "") || reason == "busy" || reason == "rate_limited" || reason == "building_intent_backpressure" ? BuildingRefusalCategory.Retry : BuildingRefusalCategory.Other;
            }
        }
        private static bool IsKey(string value, int maxBytes, bool items = false)
        {
            if (string.IsNullOrEmpty(value) || Utf8.GetByteCount(value) > maxBytes) { return false; }
            // Keys allow lowercase letters, digits and underscore. Item keys also allow uppercase
            // letters, dot, hyphen and space, so "Oak Plank" passes as an item but not as a reason
            // or blocker.
            foreach (char character in value) { if ((character < 'a' || character > 'z') && (character < '0' || character > '9') && character != '_' && (!items || (character < 'A' || character > 'Z') && character != '.' && character != '-' && character != ' ')) { return false; } }
            return true;
        }
        /// <summary>
        /// Callers check the key first, so its byte length is at most 128 and fits the length byte.
        /// </summary>
        private static void WriteKey(BinaryWriter writer, string value) { byte[] bytes = Utf8.GetBytes(value); writer.Write((byte)bytes.Length); writer.Write(bytes); }
        /// <summary>
        /// A zero or oversized length, a short read, or a value outside the key alphabet each
        /// throw. Invalid UTF-8 throws through the strict decoder and is caught in Decode.
        /// </summary>
        private static string ReadKey(BinaryReader reader, int maxBytes, bool items = false) { int length = reader.ReadByte(); if (length == 0 || length > maxBytes) { throw new FormatException("building_result_detail_invalid"); } byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) { throw new FormatException("building_result_detail_invalid"); } string value = Utf8.GetString(bytes); if (!IsKey(value, maxBytes, items)) { throw new FormatException("building_result_detail_invalid"); } return value; }
    }

    /// <summary>Pure finite-state settings for one socket; while snapping, positions
    /// and angles are quantized to fixed grids.</summary>
    public sealed class BuildingComponentDraft
    {
        public const double PositionGrid = 0.25;
        public const double RotationGrid = 15;
        public double OffsetX;
        public double OffsetY;
        public double OffsetZ;
        public double Yaw;
        public double Pitch;
        public double Roll;
        public bool Snap;

        public void Reset() { OffsetX = OffsetY = OffsetZ = Yaw = Pitch = Roll = 0; Snap = false; }
        public double Position(double value) { return Snap ? Quantize(value, PositionGrid) : value; }
        public double Angle(double value) { return Snap ? Quantize(value, RotationGrid) : value; }
        /// <summary>
        /// The host id goes into Site, and the draft's snapped pose replaces the given position and
        /// angles. Ticks stay zero, and Validate refuses a Component request without a positive
        /// clock, so the caller must set IssuedUtcTicks before Encode.
        /// </summary>
        public BuildingClientRequest Request(Guid id, string worksite, Guid building, Guid host, double x, double y, double z)
        { return new BuildingClientRequest { Id = id, Action = BuildingClientAction.Component, Worksite = worksite, Building = building, Site = host, X = Position(x), Y = Position(y), Z = Position(z), Yaw = Angle(Yaw), Pitch = Angle(Pitch), Roll = Angle(Roll) }; }
        /// <summary>
        /// Halves round away from zero: 0.37 becomes 0.25, 0.375 becomes 0.5, and an angle of 22.5
        /// becomes 30.
        /// </summary>
        private static double Quantize(double value, double step) { return Math.Round(value / step, MidpointRounding.AwayFromZero) * step; }
    }

    /// <summary>Stable per-session scope. The account only participates locally;
    /// it is never serialized as public identity by this protocol type.</summary>
    public sealed class BuildingRequestIdentity
    {
        public BuildingRequestIdentity(string host, int port, byte[] serverPublicKey, string account, Guid character)
        {
            // The host length limit is checked before trimming, and the server public key must be
            // exactly 32 bytes.
            if (string.IsNullOrWhiteSpace(host) || host.Length > 255 || port < 1 || port > 65535
                || serverPublicKey == null || serverPublicKey.Length != 32 || string.IsNullOrWhiteSpace(account) || account.Length > 128 || character == Guid.Empty)
            { throw new ArgumentException("building_request_identity_invalid"); }
            // Host and account are trimmed and lower-cased, so letter case and surrounding spaces
            // do not change the scope.
            Host = host.Trim().ToLowerInvariant(); Account = account.Trim().ToLowerInvariant(); Port = port; Character = character;
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(bytes, new UTF8Encoding(false, true), true))
            { writer.Write("forever.building-client-identity.v1"); writer.Write(Host); writer.Write(Port); writer.Write(serverPublicKey); writer.Write(Account); writer.Write(Character.ToByteArray()); using (SHA256 sha = SHA256.Create()) { fingerprint = sha.ComputeHash(bytes.ToArray()); } Scope = ToHex(fingerprint); }
        }
        public string Host { get; }
        public int Port { get; }
        public string Account { get; }
        public Guid Character { get; }
        public string Scope { get; }
        /// <summary>
        /// Each read returns a copy, so callers cannot change the stored fingerprint.
        /// </summary>
        internal byte[] Fingerprint { get { return (byte[])fingerprint.Clone(); } }
        private readonly byte[] fingerprint;
        private static string ToHex(byte[] value) { StringBuilder text = new StringBuilder(value.Length * 2); foreach (byte item in value) { text.Append(item.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)); } return text.ToString(); }
    }

    /// <summary>A full journal contains an unacknowledged request. Callers pause
    /// that source action rather than dropping its authority outcome.</summary>
    public sealed class BuildingRequestCapacityException : InvalidOperationException
    { public BuildingRequestCapacityException() : base("building_request_capacity") { } }

    /// <summary>Recovered request and terminal-result frames for one identity.</summary>
    public sealed class BuildingRequestRecord
    {
        private readonly byte[] request;
        private readonly byte[] response;
        private readonly byte[] conflictingResponse;
        /// <summary>
        /// Frames are copied on the way in and on the way out, so the record cannot be altered
        /// through arrays it received or handed out. The request must not be null, while either
        /// response may be.
        /// </summary>
        internal BuildingRequestRecord(Guid id, byte[] request, byte[] response, byte[] conflictingResponse = null)
        { Id = id; this.request = (byte[])request.Clone(); this.response = response == null ? null : (byte[])response.Clone(); this.conflictingResponse = conflictingResponse == null ? null : (byte[])conflictingResponse.Clone(); }
        public Guid Id { get; }
        /// <summary>
        /// A stored response makes the request terminal. A conflicting response frame, when one is
        /// supplied, is kept separately and reported by IsConflicted.
        /// </summary>
        public bool IsTerminal { get { return response != null; } }
        public bool IsConflicted { get { return conflictingResponse != null; } }
        public byte[] RequestBytes { get { return (byte[])request.Clone(); } }
        public byte[] ResponseBytes { get { return response == null ? null : (byte[])response.Clone(); } }
        public byte[] ConflictingResponseBytes { get { return conflictingResponse == null ? null : (byte[])conflictingResponse.Clone(); } }
    }
}
