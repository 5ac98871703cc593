/*
 * Turns a group's database settings into JSON payloads, one per component, stored in
 * GroupConfigPayloads with one row per group and component. Each public Update method loads its
 * source rows, maps them into shared config types and passes the result to UpsertPayload.
 * UpsertPayload serializes with camelCase names and without nulls, hashes the JSON with SHA-256,
 * raises a version counter and saves. Sender updates can run across all groups or across the
 * groups tied to one sender. Comma lists and JSON string lists from the database are parsed
 * leniently, so bad input becomes empty lists or dropped entries.
 */
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Models.EventLogCentral.Web.Models;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EventLogCentral.Web.Services
{
    public class GroupConfigBuilder
    {
        private readonly AppDbContext _db;
        private readonly ILogger<GroupConfigBuilder> _logger;

        public GroupConfigBuilder(AppDbContext db, ILogger<GroupConfigBuilder> logger)
        {
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Rebuilds the eventLogs payload from the group's log configs, ordered by log name. When
        /// the group has no configs, it returns without writing, so any stored eventLogs payload
        /// keeps its old content.
        /// </summary>
        public async Task UpdateEventLogsAsync(Guid groupId)
        {
            _logger.LogInformation("Building EventLogs payload for Group {GroupId}", groupId);

            var configs = await _db.GroupEventLogConfigs
                .Where(c => c.GroupId == groupId)
                .OrderBy(c => c.LogName)
                .ToListAsync();

            if (!configs.Any())
            {
                _logger.LogWarning("No EventLog configs found for Group {GroupId}", groupId);
                return;
            }

            // Each config row becomes one LogConfig. Blank id and description lists become empty
            // lists rather than nulls, so they are still serialized as empty arrays.
            var payload = new EventLogsConfig
            {
                Logs = configs.Select(e => new LogConfig
                {
                    Name = e.LogName,
                    Enable = e.Enabled,
                    IncludeEventIds = ParseCsvInt(e.IncludeEventIds),
                    ExcludeEventIds = ParseCsvInt(e.ExcludeEventIds),
                    ExcludeDescriptions = ParseCsvString(e.ExcludeDescriptions)
                }).ToList()
            };

            await UpsertPayload(groupId, "eventLogs", payload);
            _logger.LogInformation("EventLogs payload updated for Group {GroupId}", groupId);
        }

        /// <summary>
        /// Rebuilds the sender payload. The group's own sender is used if one is assigned, loaded
        /// and enabled; otherwise the enabled Target with the latest LastUpdated is used. If the
        /// group is missing or no enabled target exists, nothing is written.
        /// </summary>
        public async Task UpdateSenderAsync(Guid groupId)
        {
            _logger.LogInformation("Building Sender payload for Group {GroupId}", groupId);

            // Get the group
            var group = await _db.Groups
                .Include(g => g.Sender)  // Include the Sender navigation property
                .FirstOrDefaultAsync(g => g.Id == groupId);

            if (group == null)
            {
                _logger.LogWarning("Group {GroupId} not found", groupId);
                return;
            }

            // If group has a Sender assigned, use it
            if (group.SenderId.HasValue && group.Sender != null && group.Sender.Enabled)
            {
                // ToSenderConfig maps the entity to the shared payload shape; the fallback branch
                // below uses the same call on the chosen target.
                var payload = group.Sender.ToSenderConfig();
                await UpsertPayload(groupId, "sender", payload);
                _logger.LogInformation("Sender payload updated for Group {GroupId} using Sender {SenderId} ({SenderName})",
                    groupId, group.SenderId, group.Sender.Name);
            }
            else
            {
                // Otherwise, use the default sender (latest enabled target)
                var defaultSender = await _db.Targets
                    .Where(t => t.Enabled)
                    .OrderByDescending(t => t.LastUpdated)
                    .FirstOrDefaultAsync();

                if (defaultSender == null)
                {
                    _logger.LogWarning("No enabled sender found for Group {GroupId}", groupId);
                    return;
                }

                var payload = defaultSender.ToSenderConfig();
                await UpsertPayload(groupId, "sender", payload);
                _logger.LogInformation("Sender payload updated for Group {GroupId} using default Sender {SenderId} ({SenderName})",
                    groupId, defaultSender.Id, defaultSender.Name);
            }
        }

        /// <summary>
        /// Calls UpdateSenderAsync for each group id, one after another. Each call saves on its
        /// own, so an exception partway through leaves the earlier groups already updated.
        /// </summary>
        public async Task UpdateSenderForAllGroupsAsync()
        {
            _logger.LogInformation("Building Sender payload for all groups");

            var groups = await _db.Groups.Select(g => g.Id).ToListAsync();

            foreach (var groupId in groups)
            {
                await UpdateSenderAsync(groupId);
            }

            _logger.LogInformation("Sender payload updated for {Count} groups", groups.Count);
        }

        /// <summary>
        /// Refreshes the sender payload of each group whose SenderId matches the given id; groups
        /// with no assigned sender are not visited.
        /// </summary>
        public async Task UpdateGroupsUsingSenderAsync(int senderId)
        {
            _logger.LogInformation("Updating all groups using Sender {SenderId}", senderId);

            var groupIds = await _db.Groups
                .Where(g => g.SenderId == senderId)
                .Select(g => g.Id)
                .ToListAsync();

            foreach (var groupId in groupIds)
            {
                await UpdateSenderAsync(groupId);
            }

            _logger.LogInformation("Sender payload updated for {Count} groups using Sender {SenderId}",
                groupIds.Count, senderId);
        }

        /// <summary>
        /// Rebuilds auditPolicies from the group's enabled policies, with their rule sets and
        /// conditions, ordered by name and mapped through ToShared. Unlike the eventLogs path, an
        /// empty result still writes a payload with an empty Policies list, which replaces the
        /// stored one.
        /// </summary>
        public async Task UpdateAuditPoliciesAsync(Guid groupId)
        {
            _logger.LogInformation("Building AuditPolicies payload for Group {GroupId}", groupId);

            var policies = await _db.GroupAuditPolicies
                .Include(p => p.RuleSets).ThenInclude(r => r.Conditions)
                .Where(p => p.GroupId == groupId && p.Enabled)
                .OrderBy(p => p.Name)
                .ToListAsync();

            if (!policies.Any())
            {
                _logger.LogWarning("No enabled AuditPolicies found for Group {GroupId}", groupId);
                await UpsertPayload(groupId, "auditPolicies", new AuditPolicyConfig { Policies = new List<AuditPolicy>() });
                return;
            }

            var payload = new AuditPolicyConfig
            {
                Policies = policies.Select(p => p.ToShared()).ToList()
            };

            await UpsertPayload(groupId, "auditPolicies", payload);
            _logger.LogInformation("AuditPolicies payload updated for Group {GroupId}", groupId);
        }

        /// <summary>
        /// Rebuilds fileAudit from every one of the group's rules, ordered by name, with no enabled
        /// filter. Zero rules still writes a payload with an empty list. Operations and patterns
        /// come from JSON string arrays stored on each rule.
        /// </summary>
        public async Task UpdateFileAuditAsync(Guid groupId)
        {
            _logger.LogInformation("Building FileAudit payload for Group {GroupId}", groupId);

            var rules = await _db.GroupFileAuditRules
                .Where(r => r.GroupId == groupId)
                .OrderBy(r => r.Name)
                .ToListAsync();

            var payload = new FileAuditConfig
            {
                FileAuditRules = rules.Select(r => new FileAuditRuleConfig
                {
                    Name = r.Name,
                    Path = r.Path,
                    Recursive = r.Recursive,
                    Operations = ParseOperations(r.OperationsJson),
                    IncludePatterns = ParseListFromJson(r.IncludePatternsJson),
                    ExcludePatterns = ParseListFromJson(r.ExcludePatternsJson)
                }).ToList()
            };

            await UpsertPayload(groupId, "fileAudit", payload);
            _logger.LogInformation("FileAudit payload updated for Group {GroupId} with {Count} rules",
                groupId, rules.Count);
        }

        /// <summary>
        /// Saves the serialized payload for one group and component. It creates the row at version
        /// 1 or updates it in place at the stored version plus one; for example, a stored version 3
        /// becomes 4. The version rises on every call, whether or not the JSON changed.
        /// </summary>
        private async Task UpsertPayload(Guid groupId, string component, object payload)
        {
            _logger.LogDebug("Upserting payload for Group {GroupId}, Component {Component}", groupId, component);

            var existing = await _db.GroupConfigPayloads
                .FirstOrDefaultAsync(p => p.GroupId == groupId && p.Component == component);

            int newVersion = existing == null ? 1 : existing.Version + 1;

            // These settings shape the JSON that gets hashed, so changing naming, null handling or
            // indentation changes the hash for identical data.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false
            });

            var hash = ComputeHash(json);

            if (component.Equals("auditPolicies", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("=== SERVER AUDIT POLICIES JSON ===");
                _logger.LogWarning("Hash: {Hash}", hash);
                _logger.LogWarning("Length: {Length}", json.Length);
                _logger.LogWarning("JSON: {Json}", json);
                _logger.LogWarning("==================================");
            }

            // The existing row is a tracked entity, so SaveChangesAsync below writes these changes
            // without an explicit Update call.
            if (existing != null)
            {
                existing.JsonPayload = json;
                existing.PayloadHash = hash;
                existing.Version = newVersion;
                existing.LastUpdatedUtc = DateTime.UtcNow;
            }
            else
            {
                _db.GroupConfigPayloads.Add(new GroupConfigPayload
                {
                    Id = Guid.NewGuid(),
                    GroupId = groupId,
                    Component = component,
                    JsonPayload = json,
                    PayloadHash = hash,
                    Version = newVersion,
                    LastUpdatedUtc = DateTime.UtcNow
                });
            }

            // SaveChangesAsync commits every pending change on the shared context, not just this
            // payload.
            await _db.SaveChangesAsync();
            _logger.LogDebug("Payload upserted for Group {GroupId}, Component {Component}, Version {Version}",
                groupId, component, newVersion);
        }

        /// <summary>
        /// Parses a comma list of event ids and trims each piece. Unparsable entries become 0 and
        /// are dropped along with zero and negative values. For example, "4624, abc,0,-5, 4625"
        /// yields [4624, 4625]. Duplicates are kept, and null or blank input gives an empty list.
        /// </summary>
        internal static List<int> ParseCsvInt(string? csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return new List<int>();

            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                     .Select(s =>
                     {
                         var trimmed = s.Trim();
                         return int.TryParse(trimmed, out var val) ? val : 0;
                     })
                     .Where(i => i > 0)
                     .ToList();
        }

        /// <summary>
        /// Splits a comma list of text, trims each item and drops blank ones, so "a, ,b" gives
        /// ["a","b"]. An item that contains a comma cannot be represented.
        /// </summary>
        private static List<string> ParseCsvString(string? csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return new List<string>();

            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                     .Select(s => s.Trim())
                     .Where(s => !string.IsNullOrWhiteSpace(s))
                     .ToList();
        }

        /// <summary>
        /// Reads a JSON array of strings. Blank input, a JSON null and any parse error all give an
        /// empty list, so a malformed value yields no operations without an error.
        /// </summary>
        private static List<string> ParseOperations(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<string>();

            try
            {
                return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Applies the same lenient parse to include and exclude patterns: invalid JSON or a value
        /// that is not a string array produces an empty list rather than an exception.
        /// </summary>
        private static List<string> ParseListFromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<string>();

            try
            {
                return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the input's UTF-8 bytes as 64 uppercase hex characters, the
        /// format Convert.ToHexString produces.
        /// </summary>
        private static string ComputeHash(string input)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes);
        }
    }
}
