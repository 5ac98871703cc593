/*
 * Entity for a client group, owning its clients, collected event logs and audit policies. SenderId
 * is nullable, so a group may have no sender of its own.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A group of clients sharing one configuration.</summary>
public class Group
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? EventConfigJson { get; set; }
    /// <summary>
    /// Null means no assigned sender; the Targets page resets this to null when the assigned target
    /// is deleted.
    /// </summary>
    public int? SenderId { get; set; }
    public Target? Sender { get; set; }
    public List<Client> Clients { get; set; } = new();
    public List<GroupEventLogConfig> EventLogs { get; set; } = new();
    public List<GroupAuditPolicy> AuditPolicies { get; set; } = new();
}
