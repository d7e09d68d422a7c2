/*
 * Runs the launcher's start sequence: prepare the player settings, try to fetch the signed index,
 * let a newer launcher take over, otherwise install a client update when the index calls for one,
 * then start the installed client with the launcher's own arguments. An unreachable server is
 * tolerated as long as a client is already installed; every other failure ends in the outer catch
 * with exit code 1.
 */
using System.Diagnostics;
using System.Net.Http;
using forever.RuntimeSupport;
namespace forever.Launcher;
static class Program
{
    /// <summary>
    /// Installs the player settings, reads the signed release index, hands over to a newer
    /// launcher or installs the client it needs, then starts the client and ends. Any failure is
    /// written to Console.Error, which the display shows as an error dialog.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        using var display = new LauncherDisplay();
        try
        {
            PlayerSettingsSetup.Ensure(RuntimePaths.PlayerSettingsPath(), Console.WriteLine);
            var source = new HttpReleaseSource(RuntimePaths.UpdateBaseUri());
            var installer = new ClientInstaller(RuntimePaths.ClientInstallDirectory(), Console.WriteLine, null);
            var installed = installer.Installed;
            SignedIndex? signed = null;
            // Only network, I/O and timeout failures fall back to the installed client; a failure
            // in ReadIndex or later still reaches the outer catch.
            try { signed = await source.GetIndexAsync(CancellationToken.None); }
            catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
            {
                Console.WriteLine($"Updateserver nicht erreichbar ({ClientUpdateState.Unavailable}): {exception.Message}");
            }
            if (signed is not null)
            {
                var index = installer.ReadIndex(signed);
                var self = new LauncherSelfUpdate(RuntimePaths.ClientInstallDirectory(), LauncherSelfUpdate.CurrentVersion(),
                    typeof(Program).Assembly.Location, Console.WriteLine);
                await self.UpdateAsync(source, index, RuntimePaths.LauncherPlatformKey(), CancellationToken.None);
                // A handover starts the newer launcher with the same arguments and returns at
                // once, so this process installs no client and leaves the display shown.
                if (self.HandOverTarget() is { } target)
                {
                    Console.WriteLine($"Neuerer Launcher wird gestartet: {target}");
                    Process.Start(new ProcessStartInfo(target, Arguments(args)) { UseShellExecute = false });
                    return 0;
                }
                var platform = RuntimePaths.ClientPlatformKey();
                // When nothing is installed, Evaluate compares against netcode 0 and version "0".
                var state = index.Evaluate(platform, installed?.Netcode ?? 0, installed?.Version ?? "0", out var release);
                if (state is ClientUpdateState.Optional or ClientUpdateState.Required)
                    installed = await installer.InstallAsync(source,
                        release ?? throw new InvalidDataException($"Der Releaseindex enthält keinen Client für {platform}."),
                        index.Netcode, "Client", CancellationToken.None);
            }
            // Reached offline with no earlier install, or online when Evaluate asked for no
            // install and no client exists.
            if (installed is null)
                throw new InvalidOperationException("Kein Client installiert, und der Updateserver ist nicht erreichbar.");
            var executable = installer.ExecutablePath(installed);
            Console.WriteLine($"Client {installed.Version} wird gestartet: {executable}");
            Process.Start(new ProcessStartInfo(executable, Arguments(args))
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) });
            // Hidden only after a successful start, so on failure the display stays up to show the
            // error.
            display.Hide();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Start fehlgeschlagen: {exception.Message}");
            return 1;
        }
    }

    /// <summary>Passes the launcher's own arguments on, each quoted when it holds a space or quote.</summary>
    static string Arguments(string[] args) => string.Join(" ", args.Select(argument =>
        argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\""));
}
