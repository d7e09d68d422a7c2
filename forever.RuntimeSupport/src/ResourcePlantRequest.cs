/*
 * Binary encoding of a request to plant something at a point, with validation on both encode and
 * decode. The layout is a version byte of 1, the 16-byte Guid, a length-prefixed UTF-8 species
 * string, and then three doubles for X, Y and Z.
 */
using System;
using System.IO;
using System.Text;

namespace forever.RuntimeSupport {
    public sealed class ResourcePlantRequest {
        public Guid Id;
        public string Species = "";
        public double X, Y, Z;

        /// <summary>
        /// Validate runs first, so an invalid request is never written out.
        /// </summary>
        public byte[] Encode() {
            Validate();
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8)) {
                w.Write((byte)1);
                w.Write(Id.ToByteArray());
                w.Write(Species);
                w.Write(X);
                w.Write(Y);
                w.Write(Z);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// With an empty species the layout takes 1 + 16 + 1 length byte + 24 = 42 bytes, so the
        /// 43-byte minimum already demands at least one species byte; 256 caps the total size.
        /// </summary>
        public static ResourcePlantRequest Decode(byte[] payload) {
            if (payload == null || payload.Length < 43 || payload.Length > 256)
                throw new FormatException("plant_request_invalid");
            try {
                using (var ms = new MemoryStream(payload, false))
                using (var r = new BinaryReader(ms, Encoding.UTF8)) {
                    if (r.ReadByte() != 1) throw new FormatException("plant_request_version");
                    var request = new ResourcePlantRequest {
                        Id = new Guid(r.ReadBytes(16)),
                        Species = r.ReadString(),
                        X = r.ReadDouble(),
                        Y = r.ReadDouble(),
                        Z = r.ReadDouble()
                    };
                    // Leftover bytes after Z make the payload invalid, so each request has exactly
                    // one encoding.
                    if (ms.Position != ms.Length) throw new FormatException("plant_request_trailing");
                    request.Validate();
                    return request;
                }
            } catch (IOException ex) {
                throw new FormatException("plant_request_invalid", ex);
            } catch (ArgumentException ex) {
                throw new FormatException("plant_request_invalid", ex);
            }
        }

        /// <summary>
        /// Requires a non-empty Id, a Species accepted by PlayerCraftCatalog.IsKey within
        /// MaxKeyLength, and finite coordinates.
        /// </summary>
        void Validate() {
            if (Id == Guid.Empty || !PlayerCraftCatalog.IsKey(Species, PlayerCraftCatalog.MaxKeyLength)
                || !Finite(X) || !Finite(Y) || !Finite(Z))
                throw new FormatException("plant_request_invalid");
        }
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    }
}
