/*
 * Agent configuration: server URL, group name, and poll and heartbeat intervals in seconds.
 */
namespace EventLogAgent.Service.Models
{
    public class AgentSettings
    {
        public string ServerUrl { get; set; } = "";

        public int PollIntervalSeconds { get; set; } = 60;

        public int HeartbeatSeconds { get; set; } = 30;

        public string GroupName { get; set; }
    }
}
