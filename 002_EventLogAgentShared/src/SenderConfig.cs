/*
 * Connection settings for the event sender: host, port, protocol and TLS material. Its JSON names
 * are pinned to PascalCase so that the camelCase policy in SystemTextJsonSerializer does not
 * rename them.
 */
using System.Text.Json.Serialization;

namespace EventLogAgent.Shared
{
    public class SenderConfig : IVersionedConfig
    {
        [JsonPropertyName("Host")]
        public string Host { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        [JsonPropertyName("Protocol")]
        public string Protocol { get; set; }

        [JsonPropertyName("CaCert")]
        public string CaCert { get; set; }

        [JsonPropertyName("MutualTls")]
        public bool MutualTls { get; set; }

        [JsonPropertyName("ClientCert")]
        public string ClientCert { get; set; }

        [JsonPropertyName("ClientKey")]
        public string ClientKey { get; set; }

        [JsonPropertyName("VerifyServerCert")]
        public bool VerifyServerCert { get; set; }

        [JsonPropertyName("ServerName")]
        public string ServerName { get; set; }

        // IVersionedConfig implementation  
        [JsonIgnore] public int Version { get; set; } = 1;
        /// <summary>
        /// Version defaults to 1 and both version fields are JsonIgnore'd, so deserialized
        /// instances keep these defaults until code sets them.
        /// </summary>
        [JsonIgnore] public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
    }
}
