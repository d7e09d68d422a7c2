using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace forever.RuntimeSupport
{
    public static class LegacyCharacterIdentity
    {
        public static Guid? Resolve(string account)
        {
            var configured = Environment.GetEnvironmentVariable("FOREVER_LEGACY_CHARACTER_MAP");
            var path = configured ?? Path.Combine(RuntimePaths.StateDirectory(), "forever.playerdb.json");
            // A missing file is an error only when the environment variable names it. If the
            // default file in the per-user state directory is absent, there is nothing to migrate.
            if (!File.Exists(path)) { if (!string.IsNullOrEmpty(configured)) throw new FileNotFoundException("Configured legacy character map is missing; login migration refused."); return null; }
            return ResolveFromFile(account, path);
        }
        /// Exact-account character claim from the former plain JSON store,
        /// falling back to a case-insensitive match. Migration stops if the
        /// legacy document is malformed or ambiguous.
        public static Guid? ResolveFromFile(string account, string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            if (!(root["Characters"] is JObject characters)) throw new InvalidDataException("Legacy character map is invalid; login migration refused.");
            var exact = characters.Properties().Where(p => string.Equals(p.Name, account, StringComparison.Ordinal)).ToArray();
            // The case-insensitive match is tried only when no exact match exists, and it may find
            // several keys such as "Bob" and "BOB".
            if (exact.Length == 0) exact = characters.Properties().Where(p => string.Equals(p.Name, account, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 0) return null;
            // Several matches are allowed only if they name the same ID, compared ignoring case.
            // The first match's value is then used.
            if (exact.Select(p => p.Value.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                throw new InvalidDataException("Legacy character ownership is ambiguous; login migration refused.");
            // The value must parse as a GUID other than Guid.Empty.
            return Guid.TryParse(exact[0].Value.ToString(), out var id) && id != Guid.Empty ? id : throw new InvalidDataException("Legacy character ID is invalid; login migration refused.");
        }
    }
}
