/*
 * Entities for the Windows event logs known to the console and their named fields; each
 * EventLogField points back to its log through WindowsEventLogId, and DisplayName and DataType are
 * optional.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A Windows event log known to the console, with its fields.</summary>
public class WindowsEventLog
{
    public int Id { get; set; }
    public string LogName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool Enabled { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<EventLogField> Fields { get; set; } = new();
}

public class EventLogField
{
    public int Id { get; set; }
    public int WindowsEventLogId { get; set; }
    public WindowsEventLog? WindowsEventLog { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? DataType { get; set; }
}
