namespace EventLogCentral.Web.Models;

/// <summary>One component's JSON payload for a group, with its version and hash.</summary>
public class GroupConfigPayload
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Component { get; set; } = string.Empty;
    public string JsonPayload { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
}

/// <summary>The server's identity row.</summary>
public class ServerState
{
    public int Id { get; set; }
    public Guid InstanceId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>A group's file-audit rule; the lists are stored as JSON arrays.</summary>
public class GroupFileAuditRule
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool Recursive { get; set; }
    public string? OperationsJson { get; set; }
    public string? IncludePatternsJson { get; set; }
    public string? ExcludePatternsJson { get; set; }
}

public class ClientConfig
{
    public int Id { get; set; }
}

public class AppSettings
{
    public int Id { get; set; }
}
