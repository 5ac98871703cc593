namespace EventLogAgent.Service.FileAudit;

/// <summary>
/// Access entries added to and removed from a security descriptor, as readable strings.
/// </summary>
public sealed class AclDiffResult
{
    public List<string> Added { get; set; } = new();

    public List<string> Removed { get; set; } = new();
}
