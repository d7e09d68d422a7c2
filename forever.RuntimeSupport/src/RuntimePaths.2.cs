/*
 * Resolves where the client keeps settings, identity keys and its install, and which asset and
 * update URLs it uses. Each lookup prefers a command-line option, then an environment variable,
 * then a per-platform default under a forever folder. URLs pass through ValidateAssetUri. The
 * update, asset and download roots are derived from one another by swapping the /a/b/, /c/ or
 * download path ending. SelectedAssetUrl, when set, overrides the command line and environment for
 * both the asset and update roots.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;

namespace forever.RuntimeSupport;

/// <summary>
/// Resolved per platform: each release is published for more than one
/// operating system, and the installer must not assume which one it runs on.
/// </summary>
public static class RuntimePaths
{
    /// <summary>
    /// Last resort of AssetBaseUri and UpdateBaseUri. It is settable, unlike DefaultAssetUrl, which
    /// AssetUrlForHost returns for loopback hosts.
    /// </summary>
    public static string FallbackAssetUrl { get; set; } = "http://127.0.0.1:5080/a/b/";
    public const string DefaultAssetUrl = "http://127.0.0.1:5080/a/b/";
    public const string TestHost = "staging.example";
    public const string LiveHost = "live.example";

    public static string AssetUrlForHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host is empty.");
        // Brackets are stripped so "[::1]" parses as a loopback address and maps to
        // DefaultAssetUrl.
        var value = host.Trim().Trim('[', ']');
        IPAddress address;
        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(value, out address) && IPAddress.IsLoopback(address))) return DefaultAssetUrl;
        var formatted = value.Contains(":") ? "[" + value + "]" : value;
        return ValidateAssetUri("https://" + formatted + "/a/b/").AbsoluteUri;
    }

    public static string SelectedAssetUrl { get; set; }

    /// <summary>
    /// Returns the value after the first exact match of name, or null if name is absent. Throws
    /// when no value follows or the next argument starts with '-'.
    /// </summary>
    public static string Option(string[] arguments, string name)
    {
        for (var index = 0; index < arguments.Length; index++)
            if (arguments[index] == name)
            {
                if (index + 1 >= arguments.Length || arguments[index + 1].StartsWith("-", StringComparison.Ordinal))
                    throw new ArgumentException("Missing value for " + name);
                return arguments[index + 1];
            }
        return null;
    }

    public static string PlayerSettingsPath()
    {
        return PlayerSettingsPath(Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable);
    }

    public static string PlayerSettingsPath(string[] arguments, Func<string, string> environment)
    {
        var explicitPath = Option(arguments, "-playerSettingsPath") ?? environment("FOREVER_PLAYER_SETTINGS_PATH");
        if (explicitPath != null)
        {
            // An explicit value that is empty or whitespace throws, whereas IdentityPath falls
            // back to the default for the same input.
            if (string.IsNullOrWhiteSpace(explicitPath)) throw new ArgumentException("Player settings path is empty.");
            return Path.GetFullPath(explicitPath);
        }
        // On Windows, a file already at this fixed path is used before the configuration
        // directory.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && File.Exists(@"C:\temp\PlayerSetting.json"))
            return @"C:\temp\PlayerSetting.json";
        return Path.Combine(ConfigurationDirectory(), "PlayerSetting.json");
    }

    public static string ApiConfigurationPath()
    {
        return ApiConfigurationPath(Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable);
    }

    public static string ApiConfigurationPath(string[] arguments, Func<string, string> environment)
    {
        // The first of the two variables that is non-null wins, even if it is empty.
        var explicitPath = Option(arguments, "-apiConfig")
            ?? environment("FOREVER_API_CONFIG")
            ?? environment("FOREVER_GOAP_BC_CONFIG");
        if (explicitPath != null)
        {
            if (string.IsNullOrWhiteSpace(explicitPath)) throw new ArgumentException("API configuration path is empty.");
            return Path.GetFullPath(explicitPath);
        }
        return Path.Combine(ConfigurationDirectory(), "goap-api.json");
    }

    public static string ClientIdentityPath()
        => IdentityPath("-clientIdentity", "FOREVER_CLIENT_IDENTITY", "client-identity.key");

    public static string ServerIdentityPath()
        => IdentityPath("-serverIdentity", "FOREVER_SERVER_IDENTITY", "server-identity.key");

    private static string IdentityPath(string option, string variable, string fileName)
    {
        var value = Option(Environment.GetCommandLineArgs(), option) ?? Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(value)) return Path.Combine(ConfigurationDirectory(), fileName);
        return Path.GetFullPath(value);
    }

    public static string ConfigurationDirectory()
    {
        // Non-Windows systems, macOS included, use XDG_CONFIG_HOME or ~/.config.
        // ClientInstallDirectory, by contrast, has its own macOS branch.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "forever");
        var value = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return Path.Combine(string.IsNullOrWhiteSpace(value)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
            : value, "forever");
    }

    public static string ClientInstallDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "forever", "client");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "forever", "client");
        var value = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return Path.Combine(string.IsNullOrWhiteSpace(value)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : value, "forever", "client");
    }

    /// <summary>The key a client update is published under on this platform.</summary>
    public static string ClientPlatformKey()
    {
        // Ignores processor architecture, unlike LauncherPlatformKey.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Win64";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "OSX";
        return "Linux64";
    }

    /// <summary>The key a downloadable launcher is published under.</summary>
    public static string LauncherPlatformKey()
    {
        var arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return arm ? "WinArm64" : "Win64";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return arm ? "OSXArm64" : "OSX";
        return arm ? "LinuxArm64" : "Linux64";
    }

    /// <summary>
    /// Precedence is SelectedAssetUrl, then -assetBundleBaseUrl, then FOREVER_ASSET_BUNDLE_URL,
    /// then FallbackAssetUrl.
    /// </summary>
    public static Uri AssetBaseUri()
        => ValidateAssetUri(SelectedAssetUrl
            ?? Option(Environment.GetCommandLineArgs(), "-assetBundleBaseUrl")
            ?? Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL")
            ?? FallbackAssetUrl);

    /// <summary>
    /// The public download root. Unless it is configured explicitly, it is
    /// derived from the asset origin.
    /// </summary>
    public static Uri UpdateBaseUri()
    {
        return UpdateBaseUri(Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable);
    }

    public static Uri UpdateBaseUri(string[] arguments, Func<string, string> environment)
    {
        // SelectedAssetUrl is static state, so while it is set this overload ignores the given
        // arguments and environment.
        if (SelectedAssetUrl != null) return UpdateUriFor(ValidateAssetUri(SelectedAssetUrl));
        var explicitUrl = Option(arguments, "-updateUrl") ?? environment("FOREVER_UPDATE_URL");
        // An explicit update URL is used as given after validation, not derived from the asset
        // root.
        if (explicitUrl != null) return ValidateAssetUri(explicitUrl);
        var assets = ValidateAssetUri(Option(arguments, "-assetBundleBaseUrl")
            ?? environment("FOREVER_ASSET_BUNDLE_URL") ?? FallbackAssetUrl);
        return UpdateUriFor(assets);
    }

    /// <summary>
    /// Updates are served at <c>/c/</c>, next to the asset root <c>/a/b/</c>.
    /// </summary>
    public static Uri UpdateUriFor(Uri assets)
    {
        var value = assets.AbsoluteUri;
        if (!value.EndsWith("/a/b/", StringComparison.Ordinal)) return new Uri(assets, "/c/");
        return new Uri(value.Substring(0, value.Length - 4) + "c/");
    }

    /// <summary>The asset root that sits next to an update root.</summary>
    public static Uri AssetUriFor(Uri updateRoot)
    {
        var value = ValidateAssetUri(updateRoot.AbsoluteUri).AbsoluteUri;
        if (!value.EndsWith("/c/", StringComparison.Ordinal)) return new Uri(updateRoot, "/a/b/");
        return new Uri(value.Substring(0, value.Length - 2) + "a/b/");
    }

    /// <summary>The human download page of a deployment, next to <c>/c/</c>.</summary>
    public static Uri DownloadPageFor(Uri updateRoot)
    {
        var value = updateRoot.AbsoluteUri;
        if (!value.EndsWith("/c/", StringComparison.Ordinal)) return new Uri(updateRoot, "/download");
        return new Uri(value.Substring(0, value.Length - 2) + "download");
    }

    public static Uri ValidateAssetUri(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            (uri.Scheme != Uri.UriSchemeHttps &&
            (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new ArgumentException("Asset URL must use HTTPS, or HTTP on loopback, without credentials/query/fragment.");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }
}
