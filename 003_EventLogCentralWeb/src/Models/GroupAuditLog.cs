namespace EventLogCentral.Web.Models;

/// <summary>An audit log entry, shown on the AuditLogs page.</summary>
public class GroupAuditLog
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public Guid? ClientId { get; set; }
    public Client? Client { get; set; }
    public Guid? GroupId { get; set; }
    public Group? Group { get; set; }
    public string Message { get; set; } = string.Empty;
}
