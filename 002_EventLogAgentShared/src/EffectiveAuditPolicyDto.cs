/*
 * Flattened audit policy shape: one policy per log source, holding named rule sets that each carry
 * a list of AuditCondition entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EventLogAgent.Shared
{
    public class EffectiveAuditPolicyDto
    {
        public Guid PolicyId { get; set; }
        public string LogSource { get; set; } = string.Empty;
        /// <summary>
        /// A plain string rather than an enum, so values other than the two listed are accepted
        /// without any check here.
        /// </summary>
        public string RuleType { get; set; } = "Exclude"; // Exclude | Include
        public bool Enabled { get; set; }

        public List<EffectiveRuleSetDto> RuleSets { get; set; } = new();
    }

    public class EffectiveRuleSetDto
    {
        public Guid RuleSetId { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<Policies.AuditCondition> Conditions { get; set; } = new();
    }

}
