/*
 * Requires implementing types to expose a readable and writable integer Version property.
 */
namespace EventLogAgent.Shared;

public interface IVersionedConfig
{
    int Version { get; set; }
}
