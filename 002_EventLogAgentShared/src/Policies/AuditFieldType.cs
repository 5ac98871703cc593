namespace EventLogAgent.Shared.Policies;

/// <summary>
/// Specifies the data type of a field in an audit <see cref="AuditCondition"/>.
/// </summary>
public enum AuditFieldType
{
    /// <summary>
    /// The field holds a text value (e.g. user name or event description).
    /// </summary>
    String,

    /// <summary>
    /// The field holds a numeric value (e.g. event ID or port number).
    /// </summary>
    Integer,
}
