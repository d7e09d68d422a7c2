/*
 * Checks how RuntimePaths turns command-line arguments, environment lookups and process
 * environment variables into file paths, directories, platform keys and asset or update URIs. Most
 * methods take the argument array plus a key-to-value lookup built by Env, so precedence can be
 * tested without touching the real environment. The directory test instead sets real process
 * variables and clears them in a finally block. SelectedAssetUrl is shared static state, so the
 * last test resets it to null when done.
 */
using forever.RuntimeSupport;
using Xunit;

namespace forever.Tests.Library;

public class RuntimePathsTests
{
    /// <summary>
    /// Builds a lookup from the given pairs. An unknown key yields null, because FirstOrDefault
    /// returns a default tuple whose Value is null. With duplicate keys the first pair wins.
    /// </summary>
    static Func<string, string> Env(params (string Key, string Value)[] values) => key => values.FirstOrDefault(v => v.Key == key).Value;

    [Fact]
    public void OptionsAndSettingsPathsPreferCommandLineThenEnvironment()
    {
        // When the flag is repeated, the value after its first occurrence is returned, so "b"
        // rather than "c".
        Assert.Equal("b", RuntimePaths.Option(["-a", "b", "-a", "c"], "-a"));
        // A missing flag yields null rather than throwing.
        Assert.Null(RuntimePaths.Option(["-x"], "-a"));
        // The token after the flag here starts with a dash, and the test expects ArgumentException
        // rather than accepting it as the value.
        Assert.Throws<ArgumentException>(() => RuntimePaths.Option(["-a", "-5"], "-a"));
        // The command-line flag beats the environment variable, and a relative value is made
        // absolute against the current directory.
        Assert.Equal(Path.GetFullPath("cli.json"), RuntimePaths.PlayerSettingsPath(["-playerSettingsPath", "cli.json"], Env(("FOREVER_PLAYER_SETTINGS_PATH", "env.json"))));
        Assert.Equal(Path.GetFullPath("env.json"), RuntimePaths.PlayerSettingsPath([], Env(("FOREVER_PLAYER_SETTINGS_PATH", "env.json"))));
        // A whitespace-only environment value is an error, not a fall-through to the default.
        Assert.Throws<ArgumentException>(() => RuntimePaths.PlayerSettingsPath([], Env(("FOREVER_PLAYER_SETTINGS_PATH", " "))));
        // With neither source set, the default file name is joined to ConfigurationDirectory.
        Assert.Equal(Path.Combine(RuntimePaths.ConfigurationDirectory(), "PlayerSetting.json"), RuntimePaths.PlayerSettingsPath([], Env()));
        Assert.Equal(Path.GetFullPath("goap.json"), RuntimePaths.ApiConfigurationPath([], Env(("FOREVER_GOAP_BC_CONFIG", "goap.json"))));
        Assert.Equal(Path.Combine(RuntimePaths.ConfigurationDirectory(), "goap-api.json"), RuntimePaths.ApiConfigurationPath([], Env()));
        Assert.Equal(Path.Combine(RuntimePaths.ConfigurationDirectory(), "client-identity.key"), RuntimePaths.ClientIdentityPath());
        // Only the file name is pinned here, because the test does not assert the directory of the
        // server key.
        Assert.EndsWith("server-identity.key", RuntimePaths.ServerIdentityPath());
    }

    [Fact]
    public void DirectoriesFollowTheirVariables()
    {
        var root = Path.Combine(Path.GetTempPath(), "paths");
        // These directory methods take no lookup, so real variables are set. The finally block
        // clears all four so that later tests see them unset.
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Environment.SetEnvironmentVariable("FOREVER_STATE_DIR", Path.Combine(root, "state"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            // XDG_CONFIG_HOME gets an application subfolder, while FOREVER_STATE_DIR is used as
            // given, without one.
            Assert.Equal(Path.Combine(root, "forever"), RuntimePaths.ConfigurationDirectory());
            Assert.Equal(Path.Combine(root, "state"), RuntimePaths.StateDirectory());
            Assert.Equal(Path.Combine(root, "data", "forever", "client"), RuntimePaths.ClientInstallDirectory());
            Environment.SetEnvironmentVariable("FOREVER_STATE_DIR", null);
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(root, "xdg-state"));
            // Once FOREVER_STATE_DIR is cleared, XDG_STATE_HOME is used, and unlike the explicit
            // variable it gets the application subfolder appended.
            Assert.Equal(Path.Combine(root, "xdg-state", "forever"), RuntimePaths.StateDirectory());
        }
        finally
        {
            foreach (var name in new[] { "XDG_CONFIG_HOME", "FOREVER_STATE_DIR", "XDG_DATA_HOME", "XDG_STATE_HOME" }) Environment.SetEnvironmentVariable(name, null);
        }
        // The journal name is the base name plus the world and wipe numbers. A world id of -5
        // produces a double dash, giving "journal-world--5-wipe-2.json" in the absolute directory.
        Assert.Equal(Path.Combine(Path.GetFullPath("/srv"), "journal-world--5-wipe-2.json"), RuntimePaths.WorldJournalPath("/srv/journal.json", -5, 2));
        // A negative wipe number is out of range, although a negative world id is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => RuntimePaths.WorldJournalPath("/srv/journal.json", 1, -1));
        // The socket name is the region prefix plus the first eight hex digits of the GUID, placed
        // under a run subfolder of the given state root.
        Assert.Equal(Path.Combine("/st", "run", "eu-1a2b3c4d.sock"), RuntimePaths.ControlSocketPath("/st", new Guid("1a2b3c4d-0000-0000-0000-000000000000"), "eu"));
        // These two assertions assume the tests run on Linux.
        Assert.Equal("Linux64", RuntimePaths.ClientPlatformKey());
        Assert.StartsWith("Linux", RuntimePaths.LauncherPlatformKey());
    }

    [Fact]
    public void AssetAndUpdateUrisStayOnHttpsOrLoopback()
    {
        // Loopback hosts, in bracketed IPv6 form or in any letter case, map to DefaultAssetUrl
        // instead of to an HTTPS URL.
        Assert.Equal(RuntimePaths.DefaultAssetUrl, RuntimePaths.AssetUrlForHost("[::1]"));
        Assert.Equal(RuntimePaths.DefaultAssetUrl, RuntimePaths.AssetUrlForHost("LOCALHOST"));
        // Other hosts are trimmed and placed in an HTTPS URL with the fixed asset path. The next
        // line shows that a bare IPv6 address gets brackets.
        Assert.Equal("https://game.example/a/b/", RuntimePaths.AssetUrlForHost(" game.example "));
        Assert.Equal("https://[2001:db8::1]/a/b/", RuntimePaths.AssetUrlForHost("2001:db8::1"));
        // With no flag or variable, the update base falls back to a plain-HTTP loopback address on
        // a fixed port.
        Assert.Equal("http://127.0.0.1:5080/c/", RuntimePaths.UpdateBaseUri([], Env()).AbsoluteUri);
        // The flag beats FOREVER_UPDATE_URL, and a trailing slash is added.
        Assert.Equal("https://u.example/x/", RuntimePaths.UpdateBaseUri(["-updateUrl", "https://u.example/x"], Env(("FOREVER_UPDATE_URL", "https://v.example/"))).AbsoluteUri);
        // Without an update URL, the host of the asset bundle URL is reused, with the update path
        // in place of the asset path.
        Assert.Equal("https://cdn.example/c/", RuntimePaths.UpdateBaseUri([], Env(("FOREVER_ASSET_BUNDLE_URL", "https://cdn.example/a/b/"))).AbsoluteUri);
        // UpdateUriFor, AssetUriFor and DownloadPageFor keep only the scheme and host and put
        // their own fixed path in place of the input's path.
        Assert.Equal("https://cdn.example/c/", RuntimePaths.UpdateUriFor(new Uri("https://cdn.example/other/")).AbsoluteUri);
        Assert.Equal("https://cdn.example/a/b/", RuntimePaths.AssetUriFor(new Uri("https://cdn.example/c/")).AbsoluteUri);
        Assert.Equal("https://cdn.example/download", RuntimePaths.DownloadPageFor(new Uri("https://cdn.example/c/")).AbsoluteUri);
        // Each of these is rejected: plain HTTP to a non-loopback host, user info, a query string,
        // and a non-HTTP scheme even on loopback.
        foreach (var bad in new[] { "http://game.example/a/b/", "https://user@game.example/", "https://game.example/?q=1", "ftp://localhost/" })
            Assert.Throws<ArgumentException>(() => RuntimePaths.ValidateAssetUri(bad));
        // SelectedAssetUrl is static, so finally resets it to keep other tests unaffected.
        try
        {
            RuntimePaths.SelectedAssetUrl = "https://pick.example/a/b/";
            // A selected asset URL outranks even the -updateUrl flag when the update base is
            // derived.
            Assert.Equal("https://pick.example/c/", RuntimePaths.UpdateBaseUri(["-updateUrl", "https://u.example/"], Env()).AbsoluteUri);
            Assert.Equal("https://pick.example/a/b/", RuntimePaths.AssetBaseUri().AbsoluteUri);
        }
        finally { RuntimePaths.SelectedAssetUrl = null; }
    }
}
