/*
 * Entity for a sender agents send events to. New targets default to enabled, UDP and a UTC
 * LastUpdated; the Targets page treats the enabled target with the latest LastUpdated as the
 * default sender.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A sender: where agents send their events.</summary>
public class Target
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Protocol { get; set; } = "UDP";
    public string? CaCert { get; set; }
    public bool MutualTls { get; set; }
    public string? ClientCert { get; set; }
    public string? ClientKey { get; set; }
    public bool VerifyServerCert { get; set; }
    public string? ServerName { get; set; }
}
