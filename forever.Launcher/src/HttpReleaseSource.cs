/*
 * Fetches the release index, its detached signature and release files from HTTP paths resolved
 * against one root URI. One client is shared by every instance, and any non-success status becomes
 * an HttpRequestException.
 */
using System.Net.Http;
using forever.RuntimeSupport;
namespace forever.Launcher;
/// <summary>
/// Reads the signed release index and release files over HTTP below the update root
/// (RuntimePaths.UpdateBaseUri()).
/// </summary>
public sealed class HttpReleaseSource(Uri root) : IReleaseSource
{
    /// <summary>
    /// Shared by all instances; a request that runs past the 30 seconds surfaces as a
    /// TaskCanceledException.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SignedIndex> GetIndexAsync(CancellationToken cancellation)
        => new(await GetBytesAsync(ClientReleaseIndex.FileName, cancellation),
            await GetBytesAsync(ClientReleaseIndex.FileName + ReleaseSignature.Suffix, cancellation));

    public async Task DownloadAsync(string relativePath, string targetPath, CancellationToken cancellation)
    {
        // ResponseHeadersRead lets the body stream straight into the file instead of being
        // buffered in memory; File.Create overwrites any existing target.
        using var response = await Http.GetAsync(new Uri(root, BundleIndex.SafeRelativePath(relativePath)),
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync();
        using var file = File.Create(targetPath);
        await body.CopyToAsync(file, 81920, cancellation);
    }

    async Task<byte[]> GetBytesAsync(string relativePath, CancellationToken cancellation)
    {
        using var response = await Http.GetAsync(new Uri(root, relativePath), cancellation);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }
}
