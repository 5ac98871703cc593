using System.Text.RegularExpressions;
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;

namespace EventLogAgent.Service;

/// <summary>
/// Decides whether an event log entry is sent: first the settings of its log, then the group's
/// enabled audit policies for that log.
/// </summary>
internal static class EventLogFilter
{
    public static bool Keep(EventLogsConfig? logs, IReadOnlyList<AuditPolicy> policies, TELLENOREventLogEntry entry, string? message)
    {
        // Entries of a log no longer listed or enabled may still be queued; they are not sent.
        var log = logs?.Logs.FirstOrDefault(l => l.Enable && string.Equals(l.Name, entry.LogName, StringComparison.OrdinalIgnoreCase));
        if (log == null)
            return false;
        if (log.IncludeEventIdSet is { Count: > 0 } include && !include.Contains(entry.EventId))
            return false;
        if (log.ExcludeEventIdSet?.Contains(entry.EventId) == true)
            return false;
        if (message != null && log.ExcludeDescriptions.Any(d => message.Contains(d, StringComparison.OrdinalIgnoreCase)))
            return false;

        var forLog = policies.Where(p => p.Enabled && string.Equals(p.LogSource, entry.LogName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (forLog.Any(p => Is(p, RuleType.Exclude) && Matches(p, entry)))
            return false;
        var includes = forLog.Where(p => Is(p, RuleType.Include)).ToList();
        return includes.Count == 0 || includes.Any(p => Matches(p, entry));
    }

    private static bool Is(AuditPolicy policy, RuleType type) =>
        Enum.TryParse<RuleType>(policy.RuleType, true, out var parsed) && parsed == type;

    /// <summary>
    /// The policy's event ids (none: any id), and all conditions of at least one rule set (none:
    /// no condition).
    /// </summary>
    internal static bool Matches(AuditPolicy policy, TELLENOREventLogEntry entry) =>
        (policy.EventIds.Count == 0 || policy.EventIds.Contains(entry.EventId))
        && (policy.RuleSets.Count == 0 || policy.RuleSets.Any(rs => rs.Conditions.All(c => Holds(c, entry))));

    /// <summary>
    /// Compares the entry's field with each comma-separated alternative of Value; it holds when one
    /// matches (NotEquals: when none is equal). A field the entry lacks never holds.
    /// </summary>
    internal static bool Holds(AuditCondition condition, TELLENOREventLogEntry entry)
    {
        var actual = string.Equals(condition.Field, "EventId", StringComparison.OrdinalIgnoreCase)
            ? entry.EventId.ToString()
            : entry.EventData.GetValueOrDefault(condition.Field);
        if (actual == null)
            return false;
        var values = condition.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        var type = AuditFieldCatalog.TryGet(condition.Field, out var field) ? field.FieldType : AuditFieldType.String;
        if (type == AuditFieldType.Integer)
        {
            if (!int.TryParse(actual, out var number))
                return false;
            var numbers = values.Where(v => int.TryParse(v, out _)).Select(int.Parse).ToList();
            return condition.Operator switch
            {
                "Equals" => numbers.Contains(number),
                "NotEquals" => !numbers.Contains(number),
                "GreaterThan" => numbers.Any(n => number > n),
                "LessThan" => numbers.Any(n => number < n),
                _ => false
            };
        }

        return values.Any(v => condition.Operator switch
        {
            "Equals" => actual.Equals(v, StringComparison.OrdinalIgnoreCase),
            "Contains" => actual.Contains(v, StringComparison.OrdinalIgnoreCase),
            "StartsWith" => actual.StartsWith(v, StringComparison.OrdinalIgnoreCase),
            "EndsWith" => actual.EndsWith(v, StringComparison.OrdinalIgnoreCase),
            "Regex" => Regex.IsMatch(actual, v),
            _ => false
        });
    }
}
