namespace EventLogAgent.Shared.FileAudit;

/// <summary>
/// Represents a single audited file or directory operation.
/// </summary>
public class FileAuditEvent
{
    /// <summary>
    /// Identifier of the operation (corresponds to <see cref="FileOperation"/>).
    /// </summary>
    public FileOperation Operation { get; set; }

    /// <summary>
    /// Full path of the affected file or directory.
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Only for <see cref="FileOperation.Rename"/> and <see cref="FileOperation.RenameDirectory"/>: the previous path; otherwise null.
    /// </summary>
    public string? OldPath { get; set; } = null;

    /// <summary>
    /// Host name where the event occurred.
    /// </summary>
    public string Host { get; set; } = "";

    /// <summary>
    /// User account that performed the operation.
    /// </summary>
    public string User { get; set; } = "";

    /// <summary>
    /// User domain
    /// </summary>
    public string Domain { get; set; } = "";

    /// <summary>
    /// Process image name that triggered the event.
    /// </summary>
    public string ProcessName { get; set; } = "";

    /// <summary>
    /// UTC timestamp when the event was captured.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Identifier of the <see cref="FileAuditRule"/> that generated the event, or empty if not correlated.
    /// </summary>
    public string RuleId { get; set; } = "";

    /// <summary>
    /// Source IP address for operations performed by a remote client; null otherwise.
    /// </summary>
    public string? IpAddress { get; set; } = null;

    /// <summary>
    /// NetBIOS name of the remote client workstation; null when not applicable.
    /// </summary>
    public string? WorkstationName { get; set; } = null;

    /// <summary>
    /// Raw event data; null when not present.
    /// </summary>
    public string? Data { get; set; } = null;
}
