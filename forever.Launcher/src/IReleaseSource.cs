/*
 * Defines how the launcher fetches the signed release index and downloads release files.
 */
namespace forever.Launcher;
public interface IReleaseSource
{
    Task<SignedIndex> GetIndexAsync(CancellationToken cancellation);
    Task DownloadAsync(string relativePath, string targetPath, CancellationToken cancellation);
}
