/*
 * Entity for one event log a group collects, with optional include and exclude event id lists and
 * excluded descriptions, and LastUpdated stamped in UTC when the object is created.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A log a group collects; the id lists are comma-separated.</summary>
public class GroupEventLogConfig
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Group? Group { get; set; }
    public string LogName { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string? IncludeEventIds { get; set; }
    public string? ExcludeEventIds { get; set; }
    public string? ExcludeDescriptions { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
