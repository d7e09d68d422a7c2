/*
 * Lists the public keys accepted for release signatures and the JSON shape of a signature file,
 * which names the algorithm, key id and signature.
 */
using System.Collections.Generic;

namespace forever.RuntimeSupport;

/// <summary>Public keys trusted to sign releases.</summary>
public static class ReleaseTrust
{
    public static readonly IReadOnlyList<string> PublicKeys = new[]
    {
        "aiEzRndAk7Ynz7HIV9sKrK5MEDP/NkDhBjnb2Dn1i7E="
    };
}

public sealed class ReleaseSignatureFile
{
    public const string Ed25519 = "Ed25519";
    /// <summary>
    /// Required.Always makes Json.NET reject a file that lacks any of the three properties or sets
    /// one to null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public string Algorithm { get; set; } = Ed25519;
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public string KeyId { get; set; } = "";
    [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
    public string Signature { get; set; } = "";
}
