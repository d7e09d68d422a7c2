/*
 * Works out per-user file locations and the asset and update URLs for this runtime. Paths are
 * looked up in order: a command-line option, then an environment variable, then a per-OS default
 * under ConfigurationDirectory. URLs form one family: the asset base ends in /a/b/, the update
 * channel in /c/ and the download page in /download, and each is derived from the others by
 * swapping that suffix. Every asset or update URL passes ValidateAssetUri. When the settable
 * SelectedAssetUrl is not null, AssetBaseUri and UpdateBaseUri use it ahead of every other source.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace forever.RuntimeSupport {
    public static class RuntimePaths {
        /// <summary>
        /// Uses the first occurrence of name. The value after it must exist and must not start with
        /// "-", so ["-apiConfig", "x.json"] gives "x.json" and ["-apiConfig", "-v"] throws. Returns
        /// null when the option is absent.
        /// </summary>
        public static string Option(string[] arguments, string name) {
            for (var i = 0; i < arguments.Length; i++)
                if (arguments[i] != name) continue;
                else if (i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-", StringComparison.Ordinal))
                    return arguments[i + 1];
                else throw new ArgumentException("Missing value for " + name);
            return null;
        }

        public static string PlayerSettingsPath() => PlayerSettingsPath(
            Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable);

        /// <summary>
        /// The option wins over the variable. A source that is given but blank throws instead of
        /// falling back, and a relative path is resolved against the current directory.
        /// </summary>
        public static string PlayerSettingsPath(string[] arguments, Func<string, string> environment) {
            var explicitPath = Option(arguments, "-playerSettingsPath")
                ?? environment("FOREVER_PLAYER_SETTINGS_PATH");
            if (explicitPath != null) {
                if (string.IsNullOrWhiteSpace(explicitPath))
                    throw new ArgumentException("Player settings path is empty.");
                return Path.GetFullPath(explicitPath);
            }
            return Path.Combine(ConfigurationDirectory(), "PlayerSetting.json");
        }

        public static string ApiConfigurationPath() => ApiConfigurationPath(
            Environment.GetCommandLineArgs(), Environment.GetEnvironmentVariable);

        /// <summary>
        /// Sources are tried in order: option, then FOREVER_API_CONFIG, then
        /// FOREVER_GOAP_BC_CONFIG. The first one that is not null wins, even if it is blank, in
        /// which case it throws.
        /// </summary>
        public static string ApiConfigurationPath(string[] arguments, Func<string, string> environment) {
            var explicitPath = Option(arguments, "-apiConfig")
                ?? environment("FOREVER_API_CONFIG") ?? environment("FOREVER_GOAP_BC_CONFIG");
            if (explicitPath != null) {
                if (string.IsNullOrWhiteSpace(explicitPath))
                    throw new ArgumentException("API configuration path is empty.");
                return Path.GetFullPath(explicitPath);
            }
            return Path.Combine(ConfigurationDirectory(), "goap-api.json");
        }

        /// <summary>World-qualified durable intent beside the configured base.</summary>
        public static string WorldJournalPath(string basePath, int worldSeed, int wipeGeneration) {
            // Example: base "/var/j/intent.log", seed 42, wipe 3 gives
            // "/var/j/intent-world-42-wipe-3.log". A negative seed keeps its sign, as in
            // "-world--5".
            if (string.IsNullOrWhiteSpace(basePath))
                throw new ArgumentException("World journal path is empty.", nameof(basePath));
            if (wipeGeneration < 0) throw new ArgumentOutOfRangeException(nameof(wipeGeneration));
            var full = Path.GetFullPath(basePath);
            var qualifier = "-world-" + worldSeed.ToString(CultureInfo.InvariantCulture)
                + "-wipe-" + wipeGeneration.ToString(CultureInfo.InvariantCulture);
            return Path.Combine(Path.GetDirectoryName(full),
                Path.GetFileNameWithoutExtension(full) + qualifier + Path.GetExtension(full));
        }

        public static string ClientIdentityPath() =>
            IdentityPath("-clientIdentity", "FOREVER_CLIENT_IDENTITY", "client-identity.key");

        public static string ServerIdentityPath() =>
            IdentityPath("-serverIdentity", "FOREVER_SERVER_IDENTITY", "server-identity.key");

        /// <summary>
        /// Unlike the settings and API paths, a blank explicit value here falls back to the default
        /// file instead of throwing.
        /// </summary>
        static string IdentityPath(string option, string variable, string fileName) {
            var explicitPath = Option(Environment.GetCommandLineArgs(), option)
                ?? Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(explicitPath)
                ? Path.Combine(ConfigurationDirectory(), fileName)
                : Path.GetFullPath(explicitPath);
        }

        /// <summary>
        /// Durable per-user configuration: player, API and control identities live here.
        /// </summary>
        public static string ConfigurationDirectory() {
            // Windows uses LocalApplicationData\forever. Every other OS, macOS included, uses
            // XDG_CONFIG_HOME or ~/.config, with "forever" appended.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "forever");
            var configured = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var root = !string.IsNullOrWhiteSpace(configured) ? configured
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config");
            return Path.Combine(root, "forever");
        }

        public static string StateDirectory() {
            // FOREVER_STATE_DIR overrides the state directory on every OS before any platform rule
            // is applied.
            var configured = Environment.GetEnvironmentVariable("FOREVER_STATE_DIR");
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "forever", "state");
            var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            return Path.Combine(!string.IsNullOrWhiteSpace(state) ? state
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".local", "state"),
                "forever");
        }

        public static string ClientInstallDirectory() {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "forever", "client");
            // Only this install directory has a separate macOS branch; on other non-Windows
            // systems it comes from XDG_DATA_HOME or ~/.local/share.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "forever", "client");
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var root = !string.IsNullOrWhiteSpace(data) ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share");
            return Path.Combine(root, "forever", "client");
        }

        /// <summary>
        /// Takes the first 8 hex digits of the world Guid, so shard "main" with an id starting
        /// 1a2b3c4d gives run/main-1a2b3c4d.sock under stateDirectory. No directory is created.
        /// </summary>
        public static string ControlSocketPath(string stateDirectory, Guid worldId, string shard) =>
            Path.Combine(stateDirectory, "run", shard + "-"
                + worldId.ToString("N").Substring(0, 8) + ".sock");

        /// <summary>
        /// This client key ignores processor architecture; LauncherPlatformKey below also tells
        /// Arm64 apart.
        /// </summary>
        public static string ClientPlatformKey() {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Win64";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "OSX";
            return "Linux64";
        }

        public static string LauncherPlatformKey() {
            var arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return arm ? "WinArm64" : "Win64";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return arm ? "OSXArm64" : "OSX";
            return arm ? "LinuxArm64" : "Linux64";
        }

        /// <summary>
        /// When this is not null it takes precedence in AssetBaseUri and UpdateBaseUri.
        /// </summary>
        public static string SelectedAssetUrl { get; set; }

        /// <summary>
        /// Maps a logical server endpoint onto its HTTPS asset URL.
        /// </summary>
        public static string AssetUrlForHost(string host) {
            // Surrounding brackets are stripped so that "[::1]" can be recognised as loopback.
            // Loopback hosts and localhost map to DefaultAssetUrl.
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host is empty.");
            var value = host.Trim().Trim('[', ']');
            IPAddress address;
            if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(value, out address) && IPAddress.IsLoopback(address)))
                return DefaultAssetUrl;
            return ValidateAssetUri("https://" + (value.Contains(":") ? "[" + value + "]" : value)
                    + "/a/b/").AbsoluteUri;
        }

        public static string FallbackAssetUrl { get; set; } =
            DefaultAssetUrl;

        /// <summary>
        /// Sources are tried in order: selected URL, -assetBundleBaseUrl, FOREVER_ASSET_BUNDLE_URL,
        /// then FallbackAssetUrl. The result always ends in a single slash.
        /// </summary>
        public static Uri AssetBaseUri() => ValidateAssetUri(SelectedAssetUrl
            ?? Option(Environment.GetCommandLineArgs(), "-assetBundleBaseUrl")
            ?? Environment.GetEnvironmentVariable("FOREVER_ASSET_BUNDLE_URL")
            ?? FallbackAssetUrl);

        /// <summary>Mutable releases live beside immutable content: /a/b -> /c/.</summary>
        public static Uri UpdateBaseUri() => UpdateBaseUri(Environment.GetCommandLineArgs(),
            Environment.GetEnvironmentVariable);

        /// <summary>
        /// An explicit update URL is used as given, after validation; otherwise the update root is
        /// derived from whichever asset base is in effect.
        /// </summary>
        public static Uri UpdateBaseUri(string[] arguments, Func<string, string> environment) {
            if (SelectedAssetUrl != null) return UpdateUriFor(ValidateAssetUri(SelectedAssetUrl));
            var explicitUpdate = Option(arguments, "-updateUrl")
                ?? environment("FOREVER_UPDATE_URL");
            if (explicitUpdate != null) return ValidateAssetUri(explicitUpdate);
            var assets = ValidateAssetUri(Option(arguments, "-assetBundleBaseUrl")
                ?? environment("FOREVER_ASSET_BUNDLE_URL") ?? FallbackAssetUrl);
            return UpdateUriFor(assets);
        }

        public static Uri UpdateUriFor(Uri assets) {
            var text = assets.AbsoluteUri;
            return text.EndsWith("/a/b/", StringComparison.Ordinal)
                ? new Uri(text.Substring(0, text.Length - 4) + "c/")
                : new Uri(assets, "/c/");
        }

        public static Uri AssetUriFor(Uri updateRoot) {
            var text = ValidateAssetUri(updateRoot.AbsoluteUri).AbsoluteUri;
            return text.EndsWith("/c/", StringComparison.Ordinal)
                ? new Uri(text.Substring(0, text.Length - 2) + "a/b/")
                : new Uri(updateRoot, "/a/b/");
        }

        /// <summary>Same-origin human entry point beside the mutable channel.</summary>
        public static Uri DownloadPageFor(Uri updateRoot) {
            var text = updateRoot.AbsoluteUri;
            return text.EndsWith("/c/", StringComparison.Ordinal)
                ? new Uri(text.Substring(0, text.Length - 2) + "download")
                : new Uri(updateRoot, "/download");
        }

        public static Uri ValidateAssetUri(string value) {
            Uri parsed;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed)
                || !string.IsNullOrEmpty(parsed.UserInfo)
                || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment)
                || (parsed.Scheme != Uri.UriSchemeHttps
                    && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)))
                throw new ArgumentException(
                    "Asset URL must use HTTPS, or HTTP on loopback, without credentials/query/fragment.");
            return new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
        }

        public const string DefaultAssetUrl = "http://127.0.0.1:5080/a/b/";
        public const string TestHost = "test-host.example";
        public const string LiveHost = "live-host.example";
    }
}
