/*
 * Razor page model that lists, adds and deletes one group's file-audit rules. GET loads the group,
 * returning 404 when it is absent, and its rules ordered by name. Each POST first saves through
 * the database context and only then asks GroupConfigBuilder to rebuild the group's file-audit
 * payload. Outcomes are reported through a TempData status message and a redirect back to the same
 * group.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using EventLogAgent.Shared.FileAudit;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;

namespace EventLogCentral.Web.Pages.Groups;

/// <summary>
/// A group's file-audit rules; every change rebuilds the group's "fileAudit" payload.
/// </summary>
[Authorize]
public class FileAuditModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly GroupConfigBuilder _configBuilder;

    public FileAuditModel(AppDbContext db, GroupConfigBuilder configBuilder)
    {
        _db = db;
        _configBuilder = configBuilder;
    }

    /// <summary>
    /// SupportsGet binds GroupId from the query on GET too, and every redirect passes it back so
    /// the page stays on the same group.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid GroupId { get; set; }

    public Group? Group { get; set; }
    public List<GroupFileAuditRule> Rules { get; set; } = new();
    /// <summary>
    /// Names of every FileOperation member for the page; posted operation names are serialized as
    /// received.
    /// </summary>
    public string[] AllOperations { get; } = Enum.GetNames<FileOperation>();

    [TempData]
    public string? StatusMessage { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        Group = await _db.Groups.FindAsync(GroupId);
        if (Group == null)
            return NotFound();

        Rules = await _db.GroupFileAuditRules
            .Where(r => r.GroupId == GroupId)
            .OrderBy(r => r.Name)
            .ToListAsync();
        return Page();
    }

    /// <summary>
    /// Masks are typed separated by commas or spaces, e.g. "*.docx, *.xlsx".
    /// </summary>
    public async Task<IActionResult> OnPostAddAsync(string? name, string? path, bool recursive,
        List<string> operations, string? includePatterns, string? excludePatterns)
    {
        // Path is the only required input; a blank path stores nothing and only sets the message.
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusMessage = "Path is required.";
            return RedirectToPage(new { GroupId });
        }

        // A blank name falls back to the trimmed path. Operations and masks are stored as JSON
        // arrays, e.g. includePatterns "*.txt;;tmp*" becomes ["*.txt","tmp*"].
        var rule = new GroupFileAuditRule
        {
            Id = Guid.NewGuid(),
            GroupId = GroupId,
            Name = string.IsNullOrWhiteSpace(name) ? path.Trim() : name.Trim(),
            Path = path.Trim(),
            Recursive = recursive,
            OperationsJson = JsonSerializer.Serialize(operations),
            IncludePatternsJson = JsonSerializer.Serialize(SplitMasks(includePatterns)),
            ExcludePatternsJson = JsonSerializer.Serialize(SplitMasks(excludePatterns))
        };
        _db.GroupFileAuditRules.Add(rule);
        // Saving first means the rebuild, which receives only the group id, runs after the new
        // rule is stored.
        await _db.SaveChangesAsync();
        await _configBuilder.UpdateFileAuditAsync(GroupId);

        StatusMessage = $"Rule '{rule.Name}' added.";
        return RedirectToPage(new { GroupId });
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id)
    {
        // Also matching GroupId means an id from another group finds nothing; a missing rule
        // changes no data, rebuilds nothing and sets no message.
        var rule = await _db.GroupFileAuditRules.FirstOrDefaultAsync(r => r.Id == id && r.GroupId == GroupId);
        if (rule != null)
        {
            _db.GroupFileAuditRules.Remove(rule);
            await _db.SaveChangesAsync();
            await _configBuilder.UpdateFileAuditAsync(GroupId);
            StatusMessage = $"Rule '{rule.Name}' deleted.";
        }
        return RedirectToPage(new { GroupId });
    }

    /// <summary>
    /// Commas, spaces and semicolons all separate masks and empty pieces are dropped, so null or ""
    /// gives an empty array and no mask can contain a space.
    /// </summary>
    private static string[] SplitMasks(string? masks) =>
        (masks ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
}
