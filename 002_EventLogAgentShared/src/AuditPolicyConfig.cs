/*
 * Audit policy set that serializes only as a "policies" array; Version and LastUpdatedUtc are
 * JsonIgnore'd, so they never round-trip through JSON.
 */
using System.Text.Json.Serialization;
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;

namespace EventLogAgent.Shared
{
    public class AuditPolicyConfig : IVersionedConfig
    {
        [JsonIgnore] public int Version { get; set; }
        [JsonIgnore] public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("policies")]
        public List<AuditPolicy> Policies { get; set; } = new();
    }
}
