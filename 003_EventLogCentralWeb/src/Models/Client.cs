/*
 * Entity for one registered agent machine, tied to exactly one group through the non-nullable
 * GroupId, with Group as its optional navigation.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A registered agent machine.</summary>
public class Client
{
    public Guid Id { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string? IP { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public Guid GroupId { get; set; }
    public Group? Group { get; set; }
    public DateTime RegisteredAt { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime? LastPolicyUpdateUtc { get; set; }
}
