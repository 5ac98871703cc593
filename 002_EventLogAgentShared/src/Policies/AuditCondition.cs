namespace EventLogAgent.Shared.Policies;

/// <summary>
/// One condition of a rule set: a field from <see cref="AuditFieldCatalog"/>, one of
/// <see cref="AuditOperators"/> and the value to compare; a comma-separated Value lists several
/// alternatives.
/// </summary>
public class AuditCondition
{
    public string Field { get; set; } = string.Empty;

    public string Operator { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
