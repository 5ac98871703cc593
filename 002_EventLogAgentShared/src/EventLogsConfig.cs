/*
 * Event log collection settings whose JSON names are fixed by attributes. Each LogConfig keeps its
 * ID lists plus HashSet indexes that stay null until BuildIndexes runs, so fast lookups need that
 * call after every deserialize or edit.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EventLogAgent.Shared;

namespace EventLogAgent.Shared
{
    public class EventLogsConfig : IVersionedConfig
    {
        /// <summary>
        /// The names mix casing: "Version" and "Logs" are PascalCase while "lastUpdatedUtc" is
        /// camelCase, and all of them override the serializer's camelCase policy.
        /// </summary>
        [JsonPropertyName("Version")]
        public int Version { get; set; }

        [JsonPropertyName("lastUpdatedUtc")]
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("Logs")]
        public List<LogConfig> Logs { get; set; } = new();
    }

    public class LogConfig
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Enable")]
        public bool Enable { get; set; }

        [JsonPropertyName("ExcludeEventIds")]
        public List<int> ExcludeEventIds { get; set; } = new();

        [JsonPropertyName("IncludeEventIds")]
        public List<int> IncludeEventIds { get; set; } = new();

        [JsonPropertyName("ExcludeDescriptions")]
        public List<string> ExcludeDescriptions { get; set; } = new();

        // Fast-lookup indexes (not serialized)
        [JsonIgnore] public HashSet<int> ExcludeEventIdSet { get; private set; }
        [JsonIgnore] public HashSet<int> IncludeEventIdSet { get; private set; }

        /// <summary>
        /// Call after deserializing or editing the lists. A list later emptied clears its set.
        /// </summary>
        public void BuildIndexes()
        {
            // An empty or null list gives a null set, so a null set means no filter for that side;
            // for example, [4625, 4625, 4634] becomes {4625, 4634}.
            if (ExcludeEventIds is { Count: > 0 })
                ExcludeEventIdSet = new HashSet<int>(ExcludeEventIds);
            else
                ExcludeEventIdSet = null;

            if (IncludeEventIds is { Count: > 0 })
                IncludeEventIdSet = new HashSet<int>(IncludeEventIds);
            else
                IncludeEventIdSet = null;
        }
    }
}
