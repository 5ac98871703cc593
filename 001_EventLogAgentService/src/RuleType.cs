/*
 * Defines the two rule kinds; Include is the default value.
 */
namespace EventLogAgent.Service;

internal enum RuleType
{
    Include,
    Exclude
}
