/*
 * Checks that a binary glTF 2.0 (GLB) file matches a narrow accepted shape, then summarises it.
 * Read walks the header and chunks, requiring one JSON chunk followed by one binary chunk. It then
 * requires version 2.0, a single embedded buffer, no required extensions and exactly one PNG
 * image, read from a base64 data URI or a buffer view. It collects animation names and skin joints
 * and returns the parsed document, image bytes, SHA-256 digests and joint counts. Every rejection
 * names the source path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
namespace forever.RuntimeSupport
{
    public sealed class GltfSourceInspection
    {
        public string Sha256;
        public JObject Document;
        public byte[] Image;
        public string ImageSha256;
        public string[] ClipNames;
        /// <summary>
        /// Holds one entry per skin, counting repeated joints; UniqueJoints counts distinct nodes
        /// across skins, so skins [0,1,2] and [1,2,3] give [3,3] and 4.
        /// </summary>
        public int[] JointCounts;
        public int UniqueJoints;
        public static GltfSourceInspection Read(string path) => Read(File.ReadAllBytes(path), path);
        public static GltfSourceInspection Read(byte[] bytes, string path = "memory")
        {
            using (var stream = new MemoryStream(bytes, false)) using (var r = new BinaryReader(stream))
            {
                // The 20-byte minimum covers the header plus one chunk header, and it is tested
                // before any read; the third header word must equal the actual byte count.
                if (bytes.Length < 20 || r.ReadUInt32() != 0x46546c67u || r.ReadUInt32() != 2 || r.ReadUInt32() != bytes.Length) throw new InvalidDataException("Invalid GLB 2 header: " + path);
                JObject json = null; byte[] bin = null;
                while (stream.Position < stream.Length)
                {
                    if (stream.Length - stream.Position < 8) throw new InvalidDataException("Truncated GLB chunk: " + path);
                    uint length = r.ReadUInt32(), type = r.ReadUInt32();
                    // A chunk length must be a multiple of four and fit both the remaining bytes
                    // and an int for the read below.
                    if (length % 4 != 0 || length > stream.Length - stream.Position || length > int.MaxValue) throw new InvalidDataException("Invalid GLB chunk length: " + path);
                    byte[] data = r.ReadBytes((int)length);
                    // The JSON chunk must come first, followed by one binary chunk. A second JSON
                    // chunk, a binary chunk before JSON, a second binary chunk or any other chunk
                    // type throws.
                    if (type == 0x4e4f534au && json == null && bin == null) json = JObject.Parse(Encoding.UTF8.GetString(data));
                    else if (type == 0x004e4942 && json != null && bin == null) bin = data;
                    else throw new InvalidDataException("Unexpected or duplicate GLB chunk: " + path);
                }
                if (json == null || bin == null) throw new InvalidDataException("GLB needs JSON and binary chunks: " + path);
                if ((string)json["asset"]?["version"] != "2.0") throw new InvalidDataException("Unsupported glTF version: " + path);
                var buffers = json["buffers"] as JArray;
                // byteLength may be up to three bytes shorter than the binary chunk for padding:
                // 1001 passes with a 1004-byte chunk and fails with a 1008-byte one.
                if (buffers == null || buffers.Count != 1 || buffers[0]["uri"] != null || buffers[0].Value<int?>("byteLength") is not int len || len < 0 || len > bin.Length || bin.Length - len > 3) throw new InvalidDataException("Expected one embedded GLB buffer: " + path);
                if (json["extensionsRequired"] is JArray ext && ext.Count > 0) throw new InvalidDataException("Required extensions need explicit review: " + path);
                var images = json["images"] as JArray;
                if (images == null || images.Count != 1) throw new InvalidDataException("Expected exactly one reviewed image: " + path);
                string uri = images[0].Value<string>("uri"); byte[] png;
                if (uri != null)
                {
                    if (!uri.StartsWith("data:image/png;base64,", StringComparison.Ordinal)) throw new InvalidDataException("Unreviewed/external image URI: " + path);
                    // 22 is the prefix length; bad base64 makes Convert throw FormatException
                    // rather than InvalidDataException.
                    png = Convert.FromBase64String(uri.Substring(22));
                }
                else
                {
                    if (images[0].Value<string>("mimeType") != "image/png") throw new InvalidDataException("Expected PNG: " + path);
                    var view = json["bufferViews"]?[(int)images[0]["bufferView"]];
                    if (view is null || view.Value<int?>("buffer") != 0) throw new InvalidDataException("Invalid image view: " + path);
                    int offset = view.Value<int?>("byteOffset") ?? 0, length = view.Value<int>("byteLength");
                    // Comparing offset with bin.Length minus length avoids overflow: with 100
                    // bytes and length 40, offset 60 passes and 61 fails.
                    if (offset < 0 || length < 0 || offset > bin.Length - length) throw new InvalidDataException("Image outside GLB buffer: " + path);
                    png = new byte[length];
                    Buffer.BlockCopy(bin, offset, png, 0, length);
                }
                var signature = new byte[]{137,80,78,71,13,10,26,10};
                // Only the signature is checked; the image is never decoded.
                if (png.Length < 8 || !png.Take(8).SequenceEqual(signature)) throw new InvalidDataException("Invalid PNG: " + path);
                // A missing animations array counts as none; names must be non-blank and unique
                // under ordinal comparison.
                var clips = (json["animations"] as JArray ?? new JArray()).Select(a => a.Value<string>("name")).ToArray();
                if (clips.Any(string.IsNullOrWhiteSpace) || clips.Distinct(StringComparer.Ordinal).Count() != clips.Length) throw new InvalidDataException("Unnamed/duplicate source animation: " + path);
                var skins = json["skins"] as JArray ?? new JArray(); var joints = new HashSet<int>();
                // A joint must index into the nodes array, so any joint throws when nodes is
                // absent.
                foreach (JToken s in skins) foreach (int j in s["joints"].Values<int>()) { if (j < 0 || !(json["nodes"] is JArray nodes) || j >= nodes.Count) throw new InvalidDataException("Invalid skin joint: " + path); joints.Add(j); }
                return new GltfSourceInspection { Sha256 = Hash(bytes), Document = json, Image = png, ImageSha256 = Hash(png), ClipNames = clips, JointCounts = skins.Select(s => ((JArray)s["joints"]).Count).ToArray(), UniqueJoints = joints.Count };
            }
        }
        /// <summary>
        /// Lowercase hexadecimal, 64 characters, no separators.
        /// </summary>
        public static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
