/*
 * Razor page model that creates, enables or disables, and deletes senders. Each change is saved
 * first and then pushed to payloads through GroupConfigBuilder: to all groups when the default
 * sender may have changed, otherwise only to groups using the toggled sender. DefaultSenderIdAsync
 * recomputes the default from the database on each call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;

namespace EventLogCentral.Web.Pages.Targets;

/// <summary>
/// Senders (targets) that agents send their events to. Groups without an assigned sender use the
/// default one, the latest enabled target, so every change rebuilds the sender payloads it affects.
/// </summary>
[Authorize]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly GroupConfigBuilder _configBuilder;

    public IndexModel(AppDbContext db, GroupConfigBuilder configBuilder)
    {
        _db = db;
        _configBuilder = configBuilder;
    }

    public List<Target> Targets { get; set; } = new();

    [BindProperty]
    public Target Input { get; set; } = new();

    [TempData]
    public string? StatusMessage { get; set; }

    public async Task OnGetAsync()
    {
        Targets = await _db.Targets.OrderBy(t => t.Name).ToListAsync();
    }

    public async Task<IActionResult> OnPostCreateAsync()
    {
        if (string.IsNullOrWhiteSpace(Input.Name))
        {
            StatusMessage = "Sender name is required.";
            return RedirectToPage();
        }

        // Resetting Id lets the database assign a new key whatever was posted, and the fresh
        // LastUpdated makes the new target the newest.
        Input.Id = 0;
        Input.Name = Input.Name.Trim();
        Input.LastUpdated = DateTime.UtcNow;
        _db.Targets.Add(Input);
        await _db.SaveChangesAsync();

        // A new enabled target is the latest one, so it becomes the default sender.
        if (Input.Enabled)
            await _configBuilder.UpdateSenderForAllGroupsAsync();

        StatusMessage = $"Sender '{Input.Name}' added.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        var target = await _db.Targets.FindAsync(id);
        if (target == null)
        {
            StatusMessage = "Sender not found.";
            return RedirectToPage();
        }

        // The flip below also stamps LastUpdated, so enabling any target makes it the newest
        // enabled one and thus the default. Example: 1 and 2 enabled, 2 newer and default;
        // disabling 1 leaves 2 as default, so only groups assigned sender 1 are rebuilt.
        var defaultBefore = await DefaultSenderIdAsync();
        target.Enabled = !target.Enabled;
        target.LastUpdated = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        if (await DefaultSenderIdAsync() != defaultBefore)
            await _configBuilder.UpdateSenderForAllGroupsAsync();
        else
            await _configBuilder.UpdateGroupsUsingSenderAsync(id);

        StatusMessage = $"Sender '{target.Name}' {(target.Enabled ? "enabled" : "disabled")}.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var target = await _db.Targets.FindAsync(id);
        if (target == null)
        {
            StatusMessage = "Sender not found.";
            return RedirectToPage();
        }

        // Groups still assigned to this target go back to the default sender.
        foreach (var group in await _db.Groups.Where(g => g.SenderId == id).ToListAsync())
            group.SenderId = null;

        // Unassigning groups and removing the target go out in one SaveChanges; all groups are
        // then rebuilt because this target may have been the default.
        _db.Targets.Remove(target);
        await _db.SaveChangesAsync();
        await _configBuilder.UpdateSenderForAllGroupsAsync();

        StatusMessage = $"Sender '{target.Name}' deleted.";
        return RedirectToPage();
    }

    /// <summary>
    /// Id of the enabled target with the latest LastUpdated, or 0 when none is enabled, since
    /// FirstOrDefaultAsync over ints yields 0.
    /// </summary>
    private Task<int> DefaultSenderIdAsync() => _db.Targets
        .Where(t => t.Enabled)
        .OrderByDescending(t => t.LastUpdated)
        .Select(t => t.Id)
        .FirstOrDefaultAsync();
}
