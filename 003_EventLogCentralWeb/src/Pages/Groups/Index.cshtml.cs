/*
 * Lists groups with their clients and sender, and handles the posts that create, rename, re-assign
 * the sender of, or delete a group. Each post handler ends with a redirect back to this page. Its
 * outcome travels in StatusMessage through TempData, which carries it across that redirect to the
 * following GET. Handlers that set a sender save the group first and only then call
 * GroupConfigBuilder.UpdateSenderAsync with the group id. Deletion is refused while any client is
 * still assigned.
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
public partial class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly GroupConfigBuilder _configBuilder;
    private readonly ILogger<IndexModel> _logger;

    public List<Group> Groups { get; set; } = new();
    public List<Target> AllTargets { get; set; } = new();

    /// <summary>
    /// Stored in TempData because every post redirects, so a plain property would be empty when the
    /// page renders again.
    /// </summary>
    [TempData]
    public string? StatusMessage { get; set; }

    public IndexModel(AppDbContext db, GroupConfigBuilder configBuilder, ILogger<IndexModel> logger)
    {
        _db = db;
        _configBuilder = configBuilder;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        // Clients and Sender are eager-loaded so both navigations are already filled when the page
        // renders. Targets are loaded separately for the whole page, sorted by name, and are not
        // tied to any group.
        Groups = await _db.Groups
            .Include(g => g.Clients)
            .Include(g => g.Sender)
            .OrderBy(g => g.Name)
            .ToListAsync();
            
        AllTargets = await _db.Targets
            .OrderBy(t => t.Name)
            .ToListAsync();
    }

    /// <summary>
    /// A null senderId creates the group with no sender, and the config builder is then skipped.
    /// The group is saved before the builder runs, so the id passed to it belongs to a row that
    /// already exists.
    /// </summary>
    public async Task<IActionResult> OnPostCreateAsync(string name, string description, int? senderId)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Group name is required.";
            return RedirectToPage();
        }

        // Inputs are trimmed before storing: a name of '  Ops ' is stored as 'Ops', and a null
        // description becomes string.Empty.
        var group = new Group
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Description = description?.Trim() ?? string.Empty,
            SenderId = senderId,
            CreatedAt = DateTime.UtcNow
        };

        _db.Groups.Add(group);
        await _db.SaveChangesAsync();
        
        // Update group config if sender is assigned
        if (senderId.HasValue)
        {
            await _configBuilder.UpdateSenderAsync(group.Id);
        }

        StatusMessage = $"Group '{name}' created successfully.";
        _logger.LogInformation("Group {GroupId} ({GroupName}) created with Sender {SenderId}", 
            group.Id, group.Name, senderId);

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostUpdateAsync(Guid groupId, string name, string description)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Group name is required.";
            return RedirectToPage();
        }

        // FindAsync returns a tracked entity, so SaveChangesAsync writes only the changed Name and
        // Description. The sender is untouched, so no config update follows.
        var group = await _db.Groups.FindAsync(groupId);
        if (group == null)
        {
            StatusMessage = "Group not found.";
            return RedirectToPage();
        }

        group.Name = name.Trim();
        group.Description = description?.Trim() ?? string.Empty;
        await _db.SaveChangesAsync();

        StatusMessage = $"Group '{name}' updated successfully.";
        _logger.LogInformation("Group {GroupId} updated", groupId);

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostUpdateSenderAsync(Guid groupId, int? senderId)
    {
        var group = await _db.Groups.FindAsync(groupId);
        if (group == null)
        {
            StatusMessage = "Group not found.";
            return RedirectToPage();
        }

        // The previous sender is kept only for the log entry. The builder is called even when
        // senderId is null, which the status message reports as falling back to the default
        // sender.
        var oldSenderId = group.SenderId;
        group.SenderId = senderId;
        await _db.SaveChangesAsync();
        
        // Update group config with new sender
        await _configBuilder.UpdateSenderAsync(groupId);

        StatusMessage = senderId.HasValue 
            ? $"Sender updated for group '{group.Name}'."
            : $"Group '{group.Name}' set to use default sender.";
        
        _logger.LogInformation("Group {GroupId} sender changed from {OldSenderId} to {NewSenderId}", 
            groupId, oldSenderId, senderId);

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid groupId)
    {
        // The dependent collections, down to rule-set conditions, are included so they are tracked
        // when the group is removed. EF Core can then apply the model's delete behaviour to them
        // within the same SaveChangesAsync.
        var group = await _db.Groups
            .Include(g => g.Clients)
            .Include(g => g.EventLogs)
            .Include(g => g.AuditPolicies).ThenInclude(p => p.RuleSets).ThenInclude(r => r.Conditions)
            .FirstOrDefaultAsync(g => g.Id == groupId);

        if (group == null)
        {
            StatusMessage = "Group not found.";
            return RedirectToPage();
        }

        // The message reports the count, for example 'it has 3 assigned client(s)'.
        if (group.Clients.Any())
        {
            StatusMessage = $"Cannot delete group '{group.Name}' because it has {group.Clients.Count} assigned client(s).";
            return RedirectToPage();
        }

        // Loaded so that deleting the group clears their GroupId; the entries stay.
        await _db.GroupAuditLogs.Where(l => l.GroupId == groupId).LoadAsync();
        _db.Groups.Remove(group);
        await _db.SaveChangesAsync();

        StatusMessage = $"Group '{group.Name}' deleted successfully.";
        _logger.LogInformation("Group {GroupId} deleted", groupId);

        return RedirectToPage();
    }
}
