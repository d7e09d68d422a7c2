using System.Text;
using forever.RuntimeSupport;
namespace forever.Launcher;
/// <summary>
/// The bytes of version.json and of its detached signature, as the update server sent them.
/// </summary>
public sealed class SignedIndex(byte[] document, byte[] signature)
{
    /// <summary>
    /// Parses the index only after the signature has passed for these exact bytes; otherwise
    /// throws with the verifier's error text.
    /// </summary>
    public ClientReleaseIndex Verify(IEnumerable<string> trustedKeys)
    {
        if (!ReleaseSignature.Verify(document, Encoding.UTF8.GetString(signature), trustedKeys, out var error))
            throw new InvalidDataException(error);
        return ClientReleaseIndex.Parse(Encoding.UTF8.GetString(document));
    }
}
