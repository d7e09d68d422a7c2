/*
 * Installs the player settings JSON from a template embedded in the assembly and returns whether a
 * file was written. A missing file is created, and creation fails if the file appears in the
 * meantime. An existing file is validated and replaced only when its hash matches a listed earlier
 * template and differs from the current one. User-edited files are left unchanged.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace forever.Launcher;

public static class PlayerSettingsSetup
{
    // Hashes of earlier bundled templates. An unchanged copy of one is replaced;
    // any other existing file remains fully user-controlled.
    static readonly HashSet<string> PreviousTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        "b15ae279f3fe5d388b2122f312388b3710e32733b0fafbcbccc61d54152d086c"
    };

    public static bool Ensure(string path, Action<string> log)
    {
        path = Path.GetFullPath(path);
        // The template is loaded and validated first, so a broken resource throws before any file
        // is touched.
        var template = Template();
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path);
            // A file that is not valid JSON, or lacks the three required objects, throws here and
            // is never overwritten.
            Validate(existing);
            // The file is kept when it is unknown, since any edit changes its hash, or when it
            // already equals the current template.
            if (!PreviousTemplates.Contains(Hash(existing)) || Hash(existing) == Hash(template))
            {
                log($"Vorhandene Spielereinstellungen bleiben unverändert: {path}");
                return false;
            }
            // Writing to a temporary file and then moving it over the target means the settings
            // file is never left half-written.
            File.WriteAllText(path + ".tmp", template, new UTF8Encoding(false));
            File.Move(path + ".tmp", path, true);
            log($"Unveränderte ältere Spielereinstellungen auf aktuelle Projektvorlage aktualisiert: {path}");
            return true;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws instead of overwriting if another process created the file after the
        // Exists check.
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(file, new UTF8Encoding(false)))
            writer.Write(template);
        log($"Spielereinstellungen aus mitgelieferter Projektvorlage installiert: {path}");
        return true;
    }

    static string Template()
    {
        using var stream = typeof(PlayerSettingsSetup).Assembly.GetManifestResourceStream("forever.DefaultPlayerSettings.json")
            ?? throw new InvalidDataException("Bundled player settings template missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var value = reader.ReadToEnd();
        Validate(value);
        return value;
    }

    public static string Hash(string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content.TrimStart('\uFEFF').Replace("\r\n", "\n")))).ToLowerInvariant();

    static void Validate(string content)
    {
        var root = JObject.Parse(content);
        // Each of these top-level keys must hold a JSON object, so a missing key, an array or a
        // scalar throws.
        foreach (var name in new[] { "Planet", "Controller", "Motor" })
            if (root[name] is not JObject)
                throw new InvalidDataException("Player settings must contain Planet, Controller and Motor objects.");
    }
}
