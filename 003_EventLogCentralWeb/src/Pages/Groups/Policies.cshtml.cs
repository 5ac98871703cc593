/*
 * Shows and edits the audit policies of one group. GroupId comes from the query string on GET and
 * from the form on posts. Every redirect passes it back as a route value, so the page reloads the
 * same group. The GET handler loads the group with its event logs, the group's policies ordered by
 * log source, and the names of enabled logs to offer as sources. Create and delete save first and
 * then call GroupConfigBuilder.UpdateAuditPoliciesAsync for the group, reporting results through
 * StatusMessage in TempData across the redirect.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;

namespace EventLogCentral.Web.Pages.Groups;

[Authorize]
public class PoliciesModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly GroupConfigBuilder _configBuilder;
    private readonly ILogger<PoliciesModel> _logger;

    public PoliciesModel(AppDbContext db, GroupConfigBuilder configBuilder, ILogger<PoliciesModel> logger)
    {
        _db = db;
        _configBuilder = configBuilder;
        _logger = logger;
    }

    /// <summary>
    /// SupportsGet lets the GET handler bind this from the query string; without it, binding would
    /// happen only on posts.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid GroupId { get; set; }

    public Group? Group { get; set; }
    public List<GroupAuditPolicy> Policies { get; set; } = new();

    [TempData]
    public string? StatusMessage { get; set; }

    /// <summary>
    /// LogSource, RuleType and Enabled are filled from the create form. These initial values remain
    /// when a field is not posted.
    /// </summary>
    [BindProperty]
    public string LogSource { get; set; } = "Security";

    [BindProperty]
    public string RuleType { get; set; } = "Exclude";

    [BindProperty]
    public bool Enabled { get; set; } = true;
    
    public List<string> AvailableLogSources { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        Group = await _db.Groups
            .Include(g => g.EventLogs)
            .FirstOrDefaultAsync(g => g.Id == GroupId);

        if (Group == null)
        {
            _logger.LogWarning("Group not found for ID: {GroupId}", GroupId);
            // An unknown id returns 404 rather than rendering an empty page.
            return NotFound();
        }

        // Log all event logs for debugging
        foreach (var el in Group.EventLogs)
        {
            _logger.LogInformation("  EventLog: {LogName}, Enabled: {Enabled}", el.LogName, el.Enabled);
        }

        Policies = await _db.GroupAuditPolicies
            .Where(p => p.GroupId == GroupId)
            .OrderBy(p => p.LogSource)
            .ToListAsync();

        // Only enabled logs are offered, each name once and sorted. For example, enabled Security,
        // disabled System and a second enabled Security give the single entry 'Security'.
        AvailableLogSources = Group.EventLogs
            .Where(l => l.Enabled)
            .Select(l => l.LogName)
            .Distinct()
            .OrderBy(l => l)
            .ToList();

        return Page();
    }

    public async Task<IActionResult> OnPostCreateAsync()
    {
        var group = await _db.Groups.FindAsync(GroupId);
        if (group == null)
        {
            StatusMessage = "Group not found.";
            return RedirectToPage(new { GroupId });
        }

        // The name is built from the inputs: LogSource 'Security' and RuleType 'Exclude' give
        // 'Security Exclude Policy'. Both timestamps are set in UTC.
        var policy = new GroupAuditPolicy
        {
            Id = Guid.NewGuid(),
            GroupId = GroupId,
            Name = $"{LogSource} {RuleType} Policy",
            LogSource = LogSource,
            RuleType = RuleType,
            Enabled = Enabled,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.GroupAuditPolicies.Add(policy);
        await _db.SaveChangesAsync();
        // The config update runs only after the new policy has been saved.
        await _configBuilder.UpdateAuditPoliciesAsync(GroupId);

        StatusMessage = $"Policy '{policy.Name}' created successfully.";
        _logger.LogInformation("Policy {PolicyId} created for group {GroupId}", policy.Id, GroupId);

        return RedirectToPage(new { GroupId });
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid policyId, Guid groupId)
    {
        try
        {
            // Ensure GroupId is set from the hidden field
            GroupId = groupId;
            
            // RuleSets and their Conditions are included so they are tracked when the policy is
            // removed, letting EF Core apply the model's delete behaviour to them.
            var policy = await _db.GroupAuditPolicies
                .Include(p => p.RuleSets).ThenInclude(r => r.Conditions)
                .FirstOrDefaultAsync(p => p.Id == policyId);
            if (policy == null)
            {
                StatusMessage = "Policy not found.";
                _logger.LogWarning("Attempted to delete non-existent policy {PolicyId}", policyId);
                return RedirectToPage(new { GroupId });
            }

            // This comparison of the stored GroupId with the posted one means a policy id from
            // another group is refused instead of deleted.
            if (policy.GroupId != GroupId)
            {
                StatusMessage = "Policy does not belong to this group.";
                _logger.LogWarning("Policy {PolicyId} belongs to group {PolicyGroupId} but deletion attempted from group {GroupId}", 
                    policyId, policy.GroupId, GroupId);
                return RedirectToPage(new { GroupId });
            }

            var policyName = policy.Name;
            _db.GroupAuditPolicies.Remove(policy);
            await _db.SaveChangesAsync();
            // The config for the group is updated only after the deletion has been saved.
            await _configBuilder.UpdateAuditPoliciesAsync(GroupId);

            StatusMessage = $"Policy '{policyName}' deleted successfully.";
            _logger.LogInformation("Policy {PolicyId} deleted from group {GroupId}", policyId, GroupId);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Raised when the save affects no row, for instance when another request removed the
            // policy after it was loaded. This specific catch must precede the general one, or C#
            // rejects the code.
            StatusMessage = "Policy was already deleted or modified. Please refresh the page.";
            _logger.LogError(ex, "Concurrency error deleting policy {PolicyId}", policyId);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error deleting policy. Please try again.";
            _logger.LogError(ex, "Error deleting policy {PolicyId}", policyId);
        }

        // Every outcome, including both error paths, ends here with a redirect to the same group's
        // page.
        return RedirectToPage(new { GroupId });
    }
}
