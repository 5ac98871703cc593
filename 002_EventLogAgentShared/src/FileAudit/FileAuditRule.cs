using System.Collections.Generic;

namespace EventLogAgent.Shared.FileAudit;

/// <summary>
/// Configuration for file audit.
/// </summary>
public sealed class FileAuditRule
{
    /// <summary>Unique rule identifier.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Root paths to monitor (files or directories).</summary>
    public IReadOnlyList<string> Paths { get; set; } = [];

    /// <summary>Set of file operations to capture.</summary>
    public HashSet<FileOperation> Operations { get; set; } = new();

    /// <summary>If true, subdirectories are monitored recursively.</summary>
    public bool Recursive { get; set; } = false;

    /// <summary>Filters: file names/masks to include (e.g. ["*.docx"]).</summary>
    public IReadOnlyList<string> IncludePatterns { get; set; } = [];

    /// <summary>Filters: file names/masks to exclude.</summary>
    public IReadOnlyList<string> ExcludePatterns { get; set; } = [];

    /// <summary>
    /// Enables correlation with the Security log.
    /// </summary>
    public bool CorrelateWithSecurityLog { get; set; } = true;

    /// <summary>Max time window for correlating with Security log (seconds).</summary>
    public int MaxCorrelationWindowSeconds { get; set; } = 5;
}
