namespace EventLogAgent.Service.EventLogAgent.Service.Models
{
    /// <summary>
    /// Where a logon session came from, as the 4624 logon entry told it.
    /// </summary>
    public sealed class LogonSessionContext
    {
        public string LogonId { get; set; } = string.Empty;

        public string? IpAddress { get; set; }

        public string? WorkstationName { get; set; }

        public DateTime LastSeenUtc { get; set; }
    }
}
