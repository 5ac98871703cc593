using System.Collections.Generic;

namespace EventLogAgent.Shared.Policies;

/// <summary>
/// Maps event data field names (used as {FieldName} in policy JSON)
/// to a human-readable UI label and a type tag that drives the allowed-operator list.
/// </summary>
public static class AuditFieldCatalog
{
    /// <summary>
    /// Case-insensitive, so "eventid" in policy JSON resolves to the same definition as "EventId".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AuditFieldDefinition> Fields =
        new Dictionary<string, AuditFieldDefinition>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["TargetUserName"]   = new("Target User Name",   AuditFieldType.String),
            ["TargetDomainName"] = new("Target Domain",      AuditFieldType.String),
            ["SubjectUserName"]  = new("Subject User Name",  AuditFieldType.String),
            ["SubjectDomainName"]= new("Subject Domain",     AuditFieldType.String),
            ["EventId"]          = new("Event ID",           AuditFieldType.Integer),
            ["LogonType"]        = new("Logon Type",         AuditFieldType.Integer),
        };

    public static bool TryGet(string field, out AuditFieldDefinition def)
        => Fields.TryGetValue(field, out def);
}

public record AuditFieldDefinition(string DisplayName, AuditFieldType FieldType);

/// <summary>
/// Canonical operator list per field type.
/// </summary>
public static class AuditOperators
{
    /// <summary>
    /// Integer fields have NotEquals and range operators but no text matching; string fields get
    /// Regex but no NotEquals.
    /// </summary>
    public static readonly IReadOnlyDictionary<AuditFieldType, string[]> Allowed =
        new Dictionary<AuditFieldType, string[]>
        {
            [AuditFieldType.String]  = new[] { "Equals", "Contains", "StartsWith", "EndsWith", "Regex" },
            [AuditFieldType.Integer] = new[] { "Equals", "NotEquals", "GreaterThan", "LessThan" },
        };
}
