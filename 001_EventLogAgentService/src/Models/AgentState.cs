/*
 * Holds the agent's client, group and server-instance ids, its API key (empty by default), and one
 * hash string each for event-log, sender, audit-policy and file-audit settings.
 */
using System;

namespace EventLogAgent.Service.Models
{
    public sealed class AgentState
    {
        public Guid ClientId { get; set; }

        public Guid GroupId { get; set; }

        public Guid ServerInstanceId { get; set; }

        public string ApiKey { get; set; } = string.Empty;

        public string EventLogsHash { get; set; }

        public string SenderHash { get; set; }

        public string AuditPoliciesHash { get; set; }

        public string FileAuditHash { get; set; }
    }
}
