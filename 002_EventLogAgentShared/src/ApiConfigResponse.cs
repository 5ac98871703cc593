/*
 * Reply to a config poll: updates keyed by component name, each with a version, a hash and a raw
 * JsonElement payload that is deserialized later into a typed form.
 */
using System.Text.Json;

namespace EventLogAgent.Shared
{
    public class ApiConfigResponse
    {
        public Guid? ServerInstanceId { get; set; }
        public Guid? GroupId { get; set; }
        public Dictionary<string, ComponentUpdate> Updates { get; set; } = new();
    }

    public class ComponentUpdate
    {
        public int Version { get; set; }
        public string Hash { get; set; }
        public JsonElement Payload { get; set; }
    }
}
