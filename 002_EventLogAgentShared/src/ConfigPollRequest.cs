namespace EventLogAgent.Shared
{
    public class ConfigPollRequest
    {
        public Guid ClientId { get; set; }
        public string ApiKey { get; set; } = string.Empty;

        /// <summary>
        /// Null is allowed so a poll can omit the group.
        /// </summary>
        public Guid? GroupId { get; set; } // Optional - not always required from client on every poll

        /// <summary>
        /// Maps the component type (ex: "EventLogs", "Sender", "FSA")
        /// to the SHA256 hash the client currently holds.
        /// Allows the server to decide if a sync is required.
        /// </summary>
        public Dictionary<string, string> Hashes { get; set; }
    }
}
