/*
 * Seeds first-run data into the application's database: a single server-state row, a fixed set of
 * named groups, a catalog of Windows event logs with their default field lists, and per-group
 * Security log filters and audit policies. Each seeding method checks what already exists before
 * adding rows and then calls SaveChangesAsync once. The two methods that change groups then ask
 * the GroupConfigBuilder from the service provider to rebuild the configuration of just the groups
 * they changed. The event log seeding attaches a Security config only to groups already in the
 * database, so it relies on the groups being seeded first.
 */
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace EventLogCentral.Web.Data;

public static class DbSeeder
{
    /// <summary>
    /// Field names recorded for the Security log. GetDefaultFieldsForLog returns this shared static
    /// array itself, and the caller only reads it to create one EventLogField row per name.
    /// </summary>
    private static readonly string[] SecurityDefaultFields =
    [
        "EventId", "SubjectUserName", "SubjectDomainName", "TargetUserName", "TargetDomainName",
        "TargetServerName", "TargetInfo", "LogonType", "LogonProcessName", "AuthenticationPackageName",
        "WorkstationName", "IpAddress", "IpPort", "TransmittedServices", "LmPackageName",
        "RestrictedAdminMode", "VirtualAccount", "ElevatedToken", "ObjectServer", "ObjectType",
        "ObjectName", "AccessList", "AccessMask", "AccessReason", "NewProcessName", "CommandLine",
        "ParentProcessName", "SamAccountName"
    ];

    private static readonly string[] PowerShellDefaultFields =
    [
        "ScriptBlockText", "CommandLine", "HostApplication"
    ];

    private static readonly string[] DnsDefaultFields =
    [
        "EventId", "Zone", "ZoneScope", "suser", "Type", "Setting", "NewValue", "RDATA", "Forwarders", "msg"
    ];

    private static readonly string[] ApplicationDefaultFields =
    [
        "EventId", "ProviderName", "Computer", "Message"
    ];

    private static readonly string[] SystemDefaultFields =
    [
        "EventId", "ProviderName", "Level", "Task", "ServiceName", "ImagePath", "StartType", "AccountName", "Message"
    ];

    private static readonly string[] SysmonDefaultFields =
    [
        "EventId", "Image", "CommandLine", "CurrentDirectory", "User", "IntegrityLevel", "ParentImage",
        "ParentCommandLine", "TargetFilename", "SourceIp", "SourceHostname", "SourcePort", "DestinationIp",
        "DestinationHostname", "DestinationPort", "Protocol", "Initiated", "ImageLoaded", "TargetObject",
        "Details", "EventType", "ServiceName", "ServiceFileName"
    ];

    /// <summary>
    /// The curated Security Event ID filter. Only the EventId values are joined into the CSV given
    /// to each group's Security config, so the descriptions never reach the database.
    /// </summary>
    private static readonly (int EventId, string Description)[] DefaultSecurityEventIds =
    [
        (1102, "The audit log was cleared."),
        (4616, "The system time was changed."),
        (4624, "An account was successfully logged on."),
        (4625, "An account failed to log on."),
        (4627, "Group membership information was logged during logon."),
        (4634, "An account was logged off."),
        (4647, "User initiated logoff."),
        (4672, "Special privileges assigned to new logon."),
        (4688, "A new process has been created."),
        (4689, "A process has exited."),
        (4697, "A service was installed in the system."),
        (4698, "A scheduled task was created."),
        (4699, "A scheduled task was deleted."),
        (4700, "A scheduled task was enabled."),
        (4701, "A scheduled task was disabled."),
        (4702, "A scheduled task was updated."),
        (4706, "A new trust was created to a domain."),
        (4716, "Trusted domain information was modified."),
        (4719, "System audit policy was changed."),
        (4720, "A user account was created."),
        (4722, "A user account was enabled."),
        (4723, "An attempt was made to change an account's password."),
        (4724, "An attempt was made to reset an account's password."),
        (4725, "A user account was disabled."),
        (4726, "A user account was deleted."),
        (4728, "A member was added to a security-enabled global group."),
        (4729, "A member was removed from a security-enabled global group."),
        (4733, "A member was removed from a security-enabled local group."),
        (4740, "A user account was locked out."),
        (4756, "A member was added to a security-enabled universal group."),
        (4757, "A member was removed from a security-enabled universal group."),
        (4767, "A user account was unlocked."),
        (4768, "A Kerberos authentication ticket (TGT) was requested."),
        (4769, "A Kerberos service ticket was requested."),
        (4771, "Kerberos pre-authentication failed."),
        (4781, "The name of an account was changed."),
        (5136, "A directory service object was modified."),
        (5137, "A directory service object was created."),
        (5139, "A directory service object was moved."),
        (5141, "A directory service object was deleted.")
    ];

    /// <summary>
    /// Builds every row of the default group set, then fails if the group named "Default" is still
    /// missing after saving.
    /// </summary>
    public static async Task SeedDefaultGroupsAsync(AppDbContext db)
    {
        // The state row is created only when the table is empty, with a fixed Id of 1 and a fresh
        // InstanceId, so later runs keep the same instance identity.
        if (!await db.ServerState.AnyAsync())
        {
            db.ServerState.Add(new ServerState
            {
                Id = 1,
                InstanceId = Guid.NewGuid(),
                CreatedUtc = DateTime.UtcNow
            });

            await db.SaveChangesAsync();
        }

        var defaultGroups = new[]
        {
            "Default",
            "Domain Controllers",
            "Workstations",
            "Member Servers",
            "File Servers",
            "Application Servers"
        };

        foreach (var groupName in defaultGroups)
        {
            // This queries the database, not pending additions, which is enough because the names
            // in the array above are distinct.
            var exists = await db.Groups
                .AnyAsync(g => g.Name == groupName);

            if (!exists)
            {
                db.Groups.Add(new Group
                {
                    Id = Guid.NewGuid(),
                    Name = groupName,
                    Description = $"{groupName} default group"
                });
            }
        }

        // One save covers every group added in the loop. If none were missing, nothing is written.
        await db.SaveChangesAsync();

        var defaultGroup = await db.Groups.FirstOrDefaultAsync(g => g.Name == "Default");
        if (defaultGroup is null)
        {
            throw new Exception("Default group not found.");
        }
    }

    /// <summary>
    /// Runs only against an empty event log catalog. It adds the six default logs with their
    /// fields, then gives each existing group without a Security config one carrying the curated
    /// Event ID filter.
    /// </summary>
    public static async Task SeedDefaultWindowsEventLogsAsync(AppDbContext db, IServiceProvider sp)
    {
        var anyLogGlobalExists = await db.WindowsEventLogs.AnyAsync();
        if (anyLogGlobalExists)
        {
            // The Windows event log catalog is already populated; leave it alone so the
            // admin retains full control over it.
            return;
        }

        var configBuilder = sp.GetRequiredService<GroupConfigBuilder>();

        // Each name is matched against the rules in GetDefaultFieldsForLog to pick its field list.
        // A name that fits no rule gets a log with no fields.
        var defaultLogs = new[]
        {
            "Security",
            "Application",
            "System",
            "Microsoft-Windows-Sysmon/Operational",
            "Microsoft-Windows-PowerShell/Operational",
            "Microsoft-Windows-DNSServer/Audit"
        };

        foreach (var log in defaultLogs)
        {
            var entity = new WindowsEventLog
            {
                LogName = log,
                Enabled = true,
                CreatedUtc = DateTime.UtcNow,
                Fields = []
            };

            foreach (var field in GetDefaultFieldsForLog(log))
            {
                entity.Fields.Add(new EventLogField { FieldName = field });
            }

            db.WindowsEventLogs.Add(entity);
        }

        // The logs are saved before groups are loaded, so a failure here leaves group configs
        // untouched.
        await db.SaveChangesAsync();

        // Bootstrap the Security log config onto every existing group with the curated
        // default Event ID filter so a fresh install has a working example to inspect.
        var eventIdsCsv = string.Join(
            ",",
            DefaultSecurityEventIds.Select(e => e.EventId));

        // Include loads each group's existing event log configs, so the Security check below sees
        // configs that are already stored.
        var groups = await db.Groups
            .Include(g => g.EventLogs)
            .ToListAsync();

        // Track which groups actually got the default Security log added so we
        // only rebuild the event log configuration of those groups.
        var touchedGroupIds = new HashSet<Guid>();

        foreach (var group in groups)
        {
            // The check is an exact, case-sensitive match on "Security". A group that already has
            // one keeps it unchanged and is not rebuilt.
            if (group.EventLogs.Any(l => l.LogName == "Security"))
            {
                continue;
            }

            group.EventLogs.Add(new GroupEventLogConfig
            {
                GroupId = group.Id,
                LogName = "Security",
                Enabled = true,
                IncludeEventIds = eventIdsCsv,
                LastUpdated = DateTime.UtcNow
            });

            touchedGroupIds.Add(group.Id);
        }

        // The new configs are persisted before the builder is called for each touched group.
        await db.SaveChangesAsync();

        foreach (var groupId in touchedGroupIds)
        {
            await configBuilder.UpdateEventLogsAsync(groupId);
        }
    }

    /// <summary>
    /// Adds two Exclude policies on the Security log to every group, each with one rule set holding
    /// one condition. Unlike the event log seeding it has no global guard, so it runs on every call
    /// and skips only policies whose name the group already has.
    /// </summary>
    public static async Task SeedSecurityAuditPoliciesAsync(AppDbContext db, IServiceProvider sp)
    {
        var configBuilder = sp.GetRequiredService<GroupConfigBuilder>();

        var groups = await db.Groups.ToListAsync();
        var touchedGroupIds = new HashSet<Guid>();

        foreach (var group in groups)
        {
            // One query per group fetches the names already in use. Matching is by exact name, so
            // a renamed default policy is treated as missing and seeded again.
            var existingPolicyNames = await db.GroupAuditPolicies
                .Where(p => p.GroupId == group.Id)
                .Select(p => p.Name)
                .ToListAsync();

            if (!existingPolicyNames.Contains("Exclude Logon Noise Events"))
            {
                var logonPolicy = new GroupAuditPolicy
                {
                    Id = Guid.NewGuid(),
                    GroupId = group.Id,
                    Name = "Exclude Logon Noise Events",
                    LogSource = "Security",
                    RuleType = "Exclude",
                    Enabled = true,
                    EventIds = "4624,4625,4627,4634,4647,4648",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // The rule set and condition are linked through Guids assigned here rather than
                // through navigation properties, so all three rows can be added to their sets in
                // any order and saved together.
                var logonRuleSet = new GroupAuditRuleSet
                {
                    Id = Guid.NewGuid(),
                    PolicyId = logonPolicy.Id
                };

                var logonCondition = new GroupAuditCondition
                {
                    Id = Guid.NewGuid(),
                    RuleSetId = logonRuleSet.Id,
                    Field = "TargetUserName",
                    Operator = "EndsWith",
                    Value = "$,-,ANONYMOUS LOGON,SYSTEM,LOCAL SERVICE"
                };

                db.GroupAuditPolicies.Add(logonPolicy);
                db.GroupAuditRuleSets.Add(logonRuleSet);
                db.GroupAuditConditions.Add(logonCondition);
                // A group that receives both policies is still recorded once, because the ids are
                // kept in a HashSet.
                touchedGroupIds.Add(group.Id);
            }

            if (!existingPolicyNames.Contains("Exclude Local Server Noise Activity"))
            {
                var localPolicy = new GroupAuditPolicy
                {
                    Id = Guid.NewGuid(),
                    GroupId = group.Id,
                    Name = "Exclude Local Server Noise Activity",
                    LogSource = "Security",
                    RuleType = "Exclude",
                    Enabled = true,
                    EventIds = "4688,4663,4656,4689,4658,4659,4690,4985",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                var localRuleSet = new GroupAuditRuleSet
                {
                    Id = Guid.NewGuid(),
                    PolicyId = localPolicy.Id
                };

                var localCondition = new GroupAuditCondition
                {
                    Id = Guid.NewGuid(),
                    RuleSetId = localRuleSet.Id,
                    Field = "SubjectUserName",
                    Operator = "EndsWith",
                    Value = "$"
                };

                db.GroupAuditPolicies.Add(localPolicy);
                db.GroupAuditRuleSets.Add(localRuleSet);
                db.GroupAuditConditions.Add(localCondition);
                touchedGroupIds.Add(group.Id);
            }
        }

        // A single save commits every policy, rule set and condition for all groups. Only after
        // that are the touched groups rebuilt.
        await db.SaveChangesAsync();

        foreach (var groupId in touchedGroupIds)
        {
            await configBuilder.UpdateAuditPoliciesAsync(groupId);
        }
    }

    /// <summary>
    /// Picks a field list by testing the log name in a fixed order. "Security" must match exactly,
    /// while the other checks are case-sensitive substring tests, so the first rule that fits wins.
    /// For example, "Microsoft-Windows-DNSServer/Audit" reaches the DNS check before any later
    /// rule.
    /// </summary>
    private static IEnumerable<string> GetDefaultFieldsForLog(string logName)
    {
        if (logName == "Security")
        {
            return SecurityDefaultFields;
        }

        // Earlier checks take priority, so a name containing both "PowerShell" and "System" would
        // receive the PowerShell fields.
        if (logName.Contains("PowerShell"))
        {
            return PowerShellDefaultFields;
        }

        if (logName.Contains("DNS"))
        {
            return DnsDefaultFields;
        }

        if (logName.Contains("Application"))
        {
            return ApplicationDefaultFields;
        }

        if (logName.Contains("System"))
        {
            return SystemDefaultFields;
        }

        // "Microsoft-Windows-Sysmon/Operational" does not contain "System" or "Application", so it
        // passes the earlier tests and stops here.
        if (logName.Contains("Sysmon"))
        {
            return SysmonDefaultFields;
        }

        // Any other name produces a log entity with an empty field collection rather than an
        // error.
        return [];
    }
}
