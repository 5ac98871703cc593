using System;
using System.Collections.Generic;

namespace EventLogAgent.Shared.Policies;

/// <summary>
/// A set of audit conditions.
/// </summary>
public class AuditRuleSet
{
    /// <summary>
    /// The unique identifier of this rule set.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// The list of conditions to evaluate.
    /// </summary>
    public List<AuditCondition> Conditions { get; set; } = new();
}
