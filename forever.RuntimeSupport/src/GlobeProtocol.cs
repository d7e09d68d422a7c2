/*
 * Encodes and decodes a globe snapshot, made of terrain bytes and named markers, as strictly
 * parsed UTF-8 JSON capped at 1 MiB. Validation runs before encoding and again after decoding.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using Newtonsoft.Json; namespace forever.RuntimeSupport {
public sealed class GlobeMarker{public double X,Y,Z;public bool Settlement;public string Name="";}
public sealed class GlobeSnapshot{public byte[] Terrain=Array.Empty<byte>();public List<GlobeMarker> Markers=new();public string Error="";}
public static class GlobeProtocol
{
    public const int Width=512,Height=256,MaximumMarkers=4096,MaximumBytes=1048576;public const float RefreshSeconds=1f;
    public static byte[] Encode(GlobeSnapshot snapshot){Validate(snapshot);var value=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot));if(value.Length>MaximumBytes)throw new InvalidDataException("Globe snapshot too large.");return value;}
    public static GlobeSnapshot Decode(byte[] bytes){if(bytes==null||bytes.Length==0||bytes.Length>MaximumBytes)throw new InvalidDataException("Invalid globe snapshot size.");var settings=new JsonSerializerSettings{MaxDepth=8,MissingMemberHandling=MissingMemberHandling.Error};var snapshot=JsonConvert.DeserializeObject<GlobeSnapshot>(new UTF8Encoding(false,true).GetString(bytes),settings) ?? throw new InvalidDataException("Empty globe snapshot.");Validate(snapshot);return snapshot;}
    /// <summary>
    /// Terrain is either empty or exactly 512 × 256 × 3 = 393216 bytes. Each marker needs a name
    /// and must lie at least unit distance from the origin, so (0.6,0.6,0.6), with squared length
    /// 1.08, passes and (0.5,0.5,0.5), with 0.75, fails.
    /// </summary>
    static void Validate(GlobeSnapshot snapshot){if(snapshot==null||snapshot.Markers==null||snapshot.Markers.Count>MaximumMarkers||snapshot.Error==null||snapshot.Error.Length>80||snapshot.Terrain==null||(snapshot.Terrain.Length!=0&&snapshot.Terrain.Length!=Width*Height*3))throw new InvalidDataException("Invalid globe snapshot.");foreach(var marker in snapshot.Markers){if(marker==null||string.IsNullOrWhiteSpace(marker.Name)||marker.Name.Length>150||!Finite(marker.X)||!Finite(marker.Y)||!Finite(marker.Z)||marker.X*marker.X+marker.Y*marker.Y+marker.Z*marker.Z<1.0)throw new InvalidDataException("Invalid globe marker.");}}
    /// <summary>
    /// A coordinate must also stay below 1e12 in magnitude, which keeps the squared-length sum far
    /// from overflow.
    /// </summary>
    static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value)&&Math.Abs(value)<1e12;
}
}
