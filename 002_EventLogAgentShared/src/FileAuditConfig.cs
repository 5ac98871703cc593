/*
 * File audit rule set with camelCase JSON names; unlike in AuditPolicyConfig, version and
 * lastUpdatedUtc here are serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EventLogAgent.Shared;

namespace EventLogAgent.Shared
{
    public class FileAuditConfig : IVersionedConfig
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("lastUpdatedUtc")]
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("fileAuditRules")]
        public List<FileAuditRuleConfig> FileAuditRules { get; set; } = new();
    }
}
