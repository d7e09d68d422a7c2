/*
 * Tests the launcher pieces end to end against a local HTTP listener: the log mirror, player
 * settings setup, signature checking of the release index, launcher self-update handover, and
 * client installation with its integrity checks. Each test gets a fresh temp folder and a fresh
 * server, and Dispose removes both. Publish and PublishIndex place archives and a signed index
 * where HttpReleaseSource will request them.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using forever.Launcher;
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Launcher;

/// <summary>Serves a folder's worth of files under http://127.0.0.1:port/c/ for the launcher's own release source.</summary>
sealed class LoopbackUpdateServer : IDisposable
{
    public readonly Dictionary<string, byte[]> Files = new();
    readonly HttpListener listener = new();
    public readonly Uri Root;

    public LoopbackUpdateServer()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The trailing slash keeps /c/ when relative paths are resolved against Root.
        Root = new Uri($"http://127.0.0.1:{port}/c/");
        listener.Prefixes.Add(Root.AbsoluteUri);
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Serves requests until Dispose closes the listener.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Every path starts with /c/, so Substring(3) gives the file key; a request for
                // /c/game-2.0.zip looks up game-2.0.zip.
                var found = Files.TryGetValue(context.Request.Url.AbsolutePath.Substring(3), out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) context.Response.OutputStream.Write(body, 0, body!.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

public class LauncherTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    readonly LoopbackUpdateServer server = new();
    readonly List<string> log = [];
    readonly string privateKey, publicKey;

    public LauncherTests()
    {
        // A fresh key pair for each test; publicKey is the key the installers are told to trust.
        ReleaseSignature.GenerateKey(out privateKey, out publicKey);
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(folder, true);
    }

    HttpReleaseSource Source => new(server.Root);

    static byte[] Zip(params string[] names)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var name in names)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("payload of " + name);
        return memory.ToArray();
    }

    ClientPlatformRelease Publish(string version, byte[] archive, string executable = "bin/game")
    {
        var name = "game-" + version + ".zip";
        server.Files[name] = archive;
        using var sha = SHA256.Create();
        // Sha256 is the lowercase hex digest of the served archive. Tests change Sha256 or Size
        // afterwards to provoke a refusal.
        return new ClientPlatformRelease { Version = version, Archive = name, Size = archive.Length, Executable = executable,
            Sha256 = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "").ToLowerInvariant() };
    }

    void PublishIndex(ClientReleaseIndex index)
    {
        var document = Encoding.UTF8.GetBytes(index.ToJson());
        server.Files[ClientReleaseIndex.FileName] = document;
        // The signature covers the exact UTF-8 bytes served as the index.
        server.Files[ClientReleaseIndex.FileName + ReleaseSignature.Suffix] = Encoding.UTF8.GetBytes(ReleaseSignature.Sign(document, privateKey));
    }

    [Fact]
    public void DisplayMirrorsPrintedLinesIntoItsLogFile()
    {
        // The console writers and XDG_CONFIG_HOME are process-wide, so they are restored in
        // finally for the other tests.
        var (output, error) = (Console.Out, Console.Error);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            using (new LauncherDisplay()) Console.WriteLine("Startzeile für das Protokoll");
            // With XDG_CONFIG_HOME pointing at the test folder, exactly one log file must appear
            // under forever/launcher-logs/<Channel> there.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(folder, "forever", "launcher-logs", LauncherDisplay.Channel)));
            Assert.Contains("Startzeile für das Protokoll", File.ReadAllText(file));
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }

    [Fact]
    public void PlayerSettingsAreInstalledKeptOrRefused()
    {
        var path = Path.Combine(folder, "settings", "PlayerSetting.json");
        // The first call creates the file and returns true. An edited but complete file is kept
        // unchanged and returns false. A file with only its Planet section is refused. Across the
        // three calls, two lines are logged.
        Assert.True(PlayerSettingsSetup.Ensure(path, log.Add));
        Assert.Contains("\"Controller\"", File.ReadAllText(path));
        const string edited = "{\"Planet\":{},\"Controller\":{\"JumpUpSpeed\":9},\"Motor\":{}}";
        File.WriteAllText(path, edited);
        Assert.False(PlayerSettingsSetup.Ensure(path, log.Add));
        Assert.Equal(edited, File.ReadAllText(path));
        File.WriteAllText(path, "{\"Planet\":{}}");
        Assert.Throws<InvalidDataException>(() => PlayerSettingsSetup.Ensure(path, log.Add));
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public async Task SignedIndexIsReadOnlyUnderATrustedKey()
    {
        PublishIndex(new ClientReleaseIndex { Updated = "2026-12-01", Netcode = 7 });
        var signed = await Source.GetIndexAsync(CancellationToken.None);
        // Only an installer given publicKey accepts the index; with no trusted keys it is refused.
        Assert.Equal(7, new ClientInstaller(folder, null, [publicKey]).ReadIndex(signed).Netcode);
        var refused = Assert.Throws<InvalidDataException>(() => new ClientInstaller(folder, null, null).ReadIndex(signed));
        Assert.StartsWith("signed by an untrusted key", refused.Message);

        // Replacing the document while keeping the old signature file must make ReadIndex fail.
        server.Files[ClientReleaseIndex.FileName] = Encoding.UTF8.GetBytes(new ClientReleaseIndex { Updated = "x", Netcode = 8 }.ToJson());
        var tampered = await Source.GetIndexAsync(CancellationToken.None);
        Assert.Throws<InvalidDataException>(() => new ClientInstaller(folder, null, [publicKey]).ReadIndex(tampered));
        server.Files.Clear();
        // With no files, the server answers 404, which EnsureSuccessStatusCode turns into an
        // HttpRequestException.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Source.GetIndexAsync(CancellationToken.None));
    }

    [Fact]
    public async Task LauncherInstallsAndHandsOverOnlyToANewerLauncher()
    {
        var index = new ClientReleaseIndex { Updated = "2026-12-01", Netcode = 3 };
        index.Launchers["Linux64"] = Publish("1.1", Zip("launcher.exe"), "launcher.exe");
        var current = new LauncherSelfUpdate(folder, "1.0", Path.Combine(folder, "old.exe"), log.Add, [publicKey]);
        // At version 1.0 the launcher finds 1.1 for Linux64, places it below DirectoryName/1.1 and
        // names it as the handover target.
        Assert.NotNull(await current.UpdateAsync(Source, index, "Linux64", CancellationToken.None));
        Assert.Equal(Path.Combine(folder, LauncherSelfUpdate.DirectoryName, "1.1", "launcher.exe"), current.HandOverTarget());
        Assert.True(File.Exists(current.HandOverTarget()));

        var same = new LauncherSelfUpdate(folder, "1.1", null, log.Add, [publicKey]);
        // At the same version, UpdateAsync returns null and there is no handover.
        Assert.Null(await same.UpdateAsync(Source, index, "Linux64", CancellationToken.None));
        Assert.Null(same.HandOverTarget());
    }

    [Fact]
    public async Task ClientIsInstalledRecordedAndFoundAgain()
    {
        var release = Publish("2.0", Zip("bin/game", "data/world.bin"));
        var installer = new ClientInstaller(folder, log.Add, [publicKey]);
        Assert.Null(installer.Installed);
        var installed = await installer.InstallAsync(Source, release, 5, "Client", CancellationToken.None);
        // A new installer reads the install record back from disk: the version, the executable and
        // the netcode 5 passed to InstallAsync.
        var again = new ClientInstaller(folder, null, null).Installed!;
        Assert.Equal(("2.0", "bin/game", 5), (again.Version, again.Executable, again.Netcode));
        var executable = new ClientInstaller(folder, null, null).ExecutablePath(again);
        Assert.Equal(Path.Combine(folder, "2.0", "bin", "game"), executable);
        // The content comes from Zip, which writes "payload of " followed by the entry name.
        Assert.Equal("payload of bin/game", File.ReadAllText(executable));
        Assert.Equal(executable, installer.ExecutablePath(installed));
    }

    [Fact]
    public async Task WrongChecksumOrEscapingEntryIsRefused()
    {
        var installer = new ClientInstaller(Path.Combine(folder, "client"), log.Add, null);
        var release = Publish("2.0", Zip("bin/game"));
        // Three refusals in turn: a wrong digest, a size one byte off, and an archive entry that
        // points above the install root.
        release.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(Source, release, 5, "Client", CancellationToken.None));
        release = Publish("2.1", Zip("bin/game"));
        release.Size++;
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(Source, release, 5, "Client", CancellationToken.None));
        release = Publish("2.2", Zip("bin/game", "../escaped"));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(Source, release, 5, "Client", CancellationToken.None));
        // The install root is folder/client, so ../escaped would have landed at folder/escaped;
        // that file must not exist, and no install may be recorded.
        Assert.False(File.Exists(Path.Combine(folder, "escaped")));
        Assert.Null(installer.Installed);
    }
}
