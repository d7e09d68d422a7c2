/*
 * Downloads a release archive named by a verified index, checks its size and SHA-256, unpacks it
 * into a staging folder and then moves that folder into one named after the version below the
 * install directory. The installed version, executable and netcode are then written to
 * installed.json, which Installed reads back and ExecutablePath turns into a runnable path.
 * ReadIndex yields an index only after its signature passes against the trusted keys. The download
 * file and staging folder are removed whether the install succeeds or throws.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using forever.RuntimeSupport;
using Newtonsoft.Json;
namespace forever.Launcher;
/// <summary>
/// What an install left behind: the release version, its executable and the index netcode it was
/// installed for.
/// </summary>
public sealed class InstalledClient
{
    public string Version { get; set; } = "";
    public string Executable { get; set; } = "";
    public int Netcode { get; set; }
}

/// <summary>
/// Verifies the signed release index and installs a release into its own version folder below
/// the install directory, recording it in installed.json.
/// </summary>
public sealed class ClientInstaller
{
    const string RecordName = "installed.json";
    readonly string directory;
    readonly Action<string> log;
    readonly IReadOnlyList<string> trustedKeys;

    public ClientInstaller(string directory, Action<string>? log, IReadOnlyList<string>? trustedKeys)
    {
        // Normalized once, so the staging prefix used by the escape check below has the same form
        // that Path.GetFullPath gives each entry target.
        this.directory = Path.GetFullPath(directory);
        this.log = log ?? (_ => { });
        // Only ReleaseTrust's keys are trusted unless a caller hands in its own.
        this.trustedKeys = trustedKeys ?? ReleaseTrust.PublicKeys;
    }

    string RecordPath => Path.Combine(directory, RecordName);

    /// <summary>
    /// Re-reads the record on every access and gives null when nothing has been installed yet.
    /// </summary>
    public InstalledClient? Installed => File.Exists(RecordPath)
        ? JsonConvert.DeserializeObject<InstalledClient>(File.ReadAllText(RecordPath))
        : null;

    /// <summary>
    /// Executable is stored with '/' separators, so on Windows "bin/game" becomes "bin\game" under
    /// the version folder.
    /// </summary>
    public string ExecutablePath(InstalledClient installed)
        => Path.Combine(directory, installed.Version, installed.Executable.Replace('/', Path.DirectorySeparatorChar));

    public ClientReleaseIndex ReadIndex(SignedIndex signed) => signed.Verify(trustedKeys);

    public async Task<InstalledClient> InstallAsync(IReleaseSource source, ClientPlatformRelease release, int netcode,
        string label, CancellationToken cancellation)
    {
        Directory.CreateDirectory(directory);
        // Only the archive's file name is kept, so the download lands directly in the install
        // directory.
        var archive = Path.Combine(directory, Path.GetFileName(release.Archive) + ".download");
        var staging = Path.Combine(directory, release.Version + ".unpack");
        try
        {
            log($"{label} {release.Version} wird heruntergeladen ...");
            await source.DownloadAsync(release.Archive, archive, cancellation);
            if (new FileInfo(archive).Length != release.Size)
                throw new InvalidDataException($"{label} {release.Version}: Archivgröße stimmt nicht mit dem Releaseindex überein.");
            // The index must give Sha256 as lowercase hex, because the computed hash is lowercased
            // before an exact comparison.
            using (var stream = File.OpenRead(archive))
            using (var sha = SHA256.Create())
                if (Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant() != release.Sha256)
                    throw new InvalidDataException($"{label} {release.Version}: SHA-256 stimmt nicht mit dem Releaseindex überein.");

            log($"{label} {release.Version} wird entpackt ...");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var entry in zip.Entries)
                {
                    // No entry may land outside the staging folder ("../x" or an absolute path).
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // The trailing separator also rejects sibling folders: with staging
                    // "/d/1.0.unpack", a target "/d/1.0.unpackx/a" fails.
                    if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidDataException($"{label} {release.Version}: Archiveintrag außerhalb des Zielordners: {entry.FullName}");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Entries with an empty Name are directories and are only created, not
                    // extracted.
                    if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                }
            var folder = Path.Combine(directory, release.Version);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(staging, folder);

            var installed = new InstalledClient { Version = release.Version, Executable = release.Executable, Netcode = netcode };
            // 493 is octal 0755, so the client can be started on Linux and macOS.
            PrivateFile.Restrict(ExecutablePath(installed), 493);
            // Written last, so a failed download, check or unpack leaves the previous record in
            // place.
            PrivateFile.WriteAllText(RecordPath, JsonConvert.SerializeObject(installed, Formatting.Indented));
            log($"{label} {release.Version} installiert: {folder}");
            return installed;
        }
        finally
        {
            // After a successful Move the staging folder no longer exists, so only the archive is
            // deleted then.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
