using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>Canonical text and content hash of a bounded settings document.</summary>
    public static class SettingsSync
    {
        /// <summary>
        /// Parses the document and writes it compactly, keeping property order, so one document has
        /// one text whatever its spacing. A null, malformed or oversized text throws FormatException.
        /// </summary>
        public static string Canonicalize(string json, int maxBytes)
        {
            if (json == null || Encoding.UTF8.GetByteCount(json) > maxBytes)
                throw new FormatException("settings_document_invalid");
            JToken document;
            try
            {
                // Dates stay the strings they were written as, and trailing content is refused.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    document = JToken.ReadFrom(reader);
                    while (reader.Read())
                        if (reader.TokenType != JsonToken.Comment) throw new FormatException("settings_document_invalid");
                }
            }
            catch (JsonException exception) { throw new FormatException("settings_document_invalid", exception); }
            string canonical = document.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(canonical) > maxBytes)
                throw new FormatException("settings_document_invalid");
            return canonical;
        }

        /// <summary>Lowercase hex SHA-256 of the canonical UTF-8 text, so two spellings of one document share it.</summary>
        public static string Hash(string content, int maxBytes)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Canonicalize(content, maxBytes)))).ToLowerInvariant();
        }
    }
}
