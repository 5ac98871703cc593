/*
 * Heartbeat body identifying the agent by its client id and API key.
 */
using System.Text.Json.Serialization;

namespace EventLogAgent.Shared
{
    public class HeartbeatRequest
    {
        public Guid ClientId { get; set; }
        public string ApiKey { get; set; } = string.Empty;

    }
}
