/*
 * Updates the launcher itself through a ClientInstaller rooted in a "launcher" subdirectory of the
 * install directory. UpdateAsync installs only when the index has a launcher release for the
 * platform whose version is higher than the running one. HandOverTarget then returns the full path
 * of the installed executable when that install is newer and is not the running file, and
 * otherwise returns null.
 */
using System.Reflection;
using forever.RuntimeSupport;
namespace forever.Launcher;
public sealed class LauncherSelfUpdate
{
    public const string DirectoryName = "launcher";
    readonly ClientInstaller installer;
    readonly string ownVersion, ownPath;

    public LauncherSelfUpdate(string installDirectory, string ownVersion, string? ownPath, Action<string>? log = null,
        IReadOnlyList<string>? trustedKeys = null)
    {
        installer = new ClientInstaller(Path.Combine(installDirectory, DirectoryName), log, trustedKeys);
        this.ownVersion = ownVersion;
        // A null ownPath never equals a target path, so any newer install is then returned as
        // hand-over target.
        this.ownPath = ownPath is null ? null! : Path.GetFullPath(ownPath);
    }

    public static string CurrentVersion()
    {
        var assembly = typeof(LauncherSelfUpdate).Assembly;
        // Build metadata after '+' is dropped, e.g. "1.4.2+abc" gives "1.4.2". If the result is
        // not a valid version, the assembly version is used, and "0" if that is missing.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];
        return informational is not null && ClientReleaseIndex.IsVersion(informational)
            ? informational
            : assembly.GetName().Version?.ToString() ?? "0";
    }

    public async Task<InstalledClient?> UpdateAsync(IReleaseSource source, ClientReleaseIndex index,
        string platform, CancellationToken cancellation)
        => index.Launchers.TryGetValue(platform, out var release) &&
            ClientReleaseIndex.CompareVersions(release.Version, ownVersion) > 0
            ? await installer.InstallAsync(source, release, index.Netcode, "Launcher", cancellation)
            : null;

    public string? HandOverTarget()
    {
        var installed = installer.Installed;
        if (installed is null || ClientReleaseIndex.CompareVersions(installed.Version, ownVersion) <= 0)
            return null;
        var target = Path.GetFullPath(installer.ExecutablePath(installed));
        // Paths are compared case-insensitively on Windows to match its file system.
        return !string.Equals(target, ownPath,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? target : null;
    }
}
