/*
 * Wraps System.Text.Json with one shared options instance: it writes compact camelCase output and
 * parses JSON Lines text, line by line, into PartialEventLogEntry objects.
 */
using System.Text.Json;

namespace EventLogAgent.Shared
{
    public class SystemTextJsonSerializer
    {
        /// <summary>
        /// These options are reused across calls; without PropertyNameCaseInsensitive, reading
        /// matches names case-sensitively, so PascalCase keys for unattributed properties are not
        /// bound.
        /// </summary>
        private readonly JsonSerializerOptions _options = new()
        {
            WriteIndented = false,
            AllowTrailingCommas = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
        };

        public string Serialize(object obj)
        {
            return JsonSerializer.Serialize(obj, _options);
        }

        public T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
        public List<PartialEventLogEntry> DeserializeAllLines(string[] lines)
        {
            var entries = new List<PartialEventLogEntry>();

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A line holding a literal null deserializes to null and is skipped; a
                // JsonException drops only that line, while other exception types propagate.
                try
                {
                    var entry = JsonSerializer.Deserialize<PartialEventLogEntry>(line, _options);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }
                catch (JsonException)
                {
                    // Ignore malformed line
                }
            }

            return entries;
        }
    }
}
