/*
 * Stores a group's audit policy as a three-level tree of policy, rule sets and conditions, each
 * child holding its parent's id and a navigation back to it. ModelExtensions.ToShared turns the
 * tree into the agents' AuditPolicy.
 */
namespace EventLogCentral.Web.Models;

/// <summary>A group's audit policy; EventIds is comma-separated.</summary>
public class GroupAuditPolicy
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Group? Group { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LogSource { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Exclude", one of the two values the shared AuditPolicy names.
    /// </summary>
    public string RuleType { get; set; } = "Exclude";
    public bool Enabled { get; set; }
    public string? EventIds { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<GroupAuditRuleSet> RuleSets { get; set; } = new();
}

/// <summary>
/// One alternative of a policy; the filter tests show a policy matching when any one rule set
/// holds.
/// </summary>
public class GroupAuditRuleSet
{
    public Guid Id { get; set; }
    public Guid PolicyId { get; set; }
    public GroupAuditPolicy? Policy { get; set; }
    public List<GroupAuditCondition> Conditions { get; set; } = new();
}

public class GroupAuditCondition
{
    public Guid Id { get; set; }
    public Guid RuleSetId { get; set; }
    public GroupAuditRuleSet? RuleSet { get; set; }
    public string Field { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
