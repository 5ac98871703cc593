/*
 * Maps stored entities to the shared shapes sent to agents. A Target becomes a SenderConfig with
 * its connection and TLS settings, and a GroupAuditPolicy becomes an AuditPolicy whose rule sets
 * and conditions are copied into new lists.
 */
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;
using EventLogCentral.Web.Services;

namespace EventLogCentral.Web.Models.EventLogCentral.Web.Models;

/// <summary>Turns stored entities into the shapes agents receive.</summary>
public static class ModelExtensions
{
    /// <summary>
    /// Copies only connection settings; Id, Name, Enabled and LastUpdated stay on the server side.
    /// </summary>
    public static SenderConfig ToSenderConfig(this Target t) => new()
    {
        Host = t.Host,
        Port = t.Port,
        Protocol = t.Protocol,
        CaCert = t.CaCert,
        MutualTls = t.MutualTls,
        ClientCert = t.ClientCert,
        ClientKey = t.ClientKey,
        VerifyServerCert = t.VerifyServerCert,
        ServerName = t.ServerName
    };

    /// <summary>
    /// EventIds goes from comma-separated text to ints through GroupConfigBuilder.ParseCsvInt; the
    /// nested lists are new objects, so later edits to the entity lists leave the result unchanged.
    /// </summary>
    public static AuditPolicy ToShared(this GroupAuditPolicy p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        LogSource = p.LogSource,
        RuleType = p.RuleType,
        Enabled = p.Enabled,
        EventIds = GroupConfigBuilder.ParseCsvInt(p.EventIds),
        RuleSets = p.RuleSets.Select(rs => new AuditRuleSet
        {
            Id = rs.Id,
            Conditions = rs.Conditions.Select(c => new AuditCondition
            {
                Field = c.Field,
                Operator = c.Operator,
                Value = c.Value
            }).ToList()
        }).ToList()
    };
}
