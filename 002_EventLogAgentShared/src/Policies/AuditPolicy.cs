namespace EventLogAgent.Shared.Policies;

/// <summary>
/// An audit policy as agents receive it in the "auditPolicies" payload.
/// </summary>
public class AuditPolicy
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string LogSource { get; set; } = string.Empty;

    /// <summary>Exclude | Include</summary>
    public string RuleType { get; set; } = "Exclude";

    public bool Enabled { get; set; }

    public List<int> EventIds { get; set; } = new();

    public List<AuditRuleSet> RuleSets { get; set; } = new();
}
