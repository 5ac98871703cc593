/*
 * Razor page where signed-in users manage which Windows event logs are tracked in the database and
 * which fields are defined for each. A GET reads every log name on the machine through
 * EventLogSession and loads the stored logs with their fields. POST handlers create, delete or
 * toggle a log, or add or remove a field, and then redirect back to the page. The add-field and
 * delete-field handlers store the affected log's id in TempData so the next GET receives it.
 */
using System.Diagnostics.Eventing.Reader;
using EventLogCentral.Web.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using WindowsEventLog = EventLogCentral.Web.Models.WindowsEventLog;
namespace EventLogCentral.Web.Pages.Logs;

[Authorize]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    public List<WindowsEventLog> Logs { get; set; } = new();
    [BindProperty] public string NewLogName { get; set; } = "";
    [BindProperty] public string? NewDescription { get; set; }
    [BindProperty] public string NewFieldName { get; set; } = "";
    [BindProperty] public string NewDisplayName { get; set; } = "";
    [BindProperty] public string NewDataType { get; set; } = "string";
    /// <summary>
    /// Zero means no log was chosen, and OnPostAddFieldAsync rejects it.
    /// </summary>
    [BindProperty] public int SelectedLogId { get; set; }
    // Ανακατεύθυνση με TempData
    [TempData] public int? OpenLogId { get; set; }

    public List<string> AvailableWindowsLogs { get; set; } = new();

    public IndexModel(AppDbContext db) => _db = db;

    public async Task OnGetAsync()
    {
        try
        {
            // Apparaitre TOUS les Windows Event Logs qui existent en realitat
            using var allLogs = new EventLogSession();
            AvailableWindowsLogs = allLogs.GetLogNames()
                .OrderBy(n => n)
                .ToList();
        }
        catch
        {
            // Any failure while reading the names leaves the list empty, so the page still shows
            // the stored logs.
            AvailableWindowsLogs = new();
        }

        await LoadLogsAsync();
    }

    public IActionResult OnPostCreate()
    {
        // Blank or whitespace-only names are skipped without an error, and the redirect still
        // happens.
        if (!string.IsNullOrWhiteSpace(NewLogName))
        {
            // Δεν προσθέτουμε αν υπάρχει ήδη
            if (!_db.WindowsEventLogs.Any(l => l.LogName == NewLogName))
            {
                // New logs start enabled and are stamped with UTC time.
                _db.WindowsEventLogs.Add(new WindowsEventLog
                {
                    LogName = NewLogName,
                    Description = NewDescription,
                    Enabled = true,
                    CreatedUtc = DateTime.UtcNow
                });
                _db.SaveChanges();
            }
        }
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(int id)
    {
        // The fields are loaded with the log so the context tracks them when the log is removed.
        var log = _db.WindowsEventLogs.Include(l => l.Fields).FirstOrDefault(l => l.Id == id);
        if (log != null)
        {
            _db.WindowsEventLogs.Remove(log);
            _db.SaveChanges();
        }
        return RedirectToPage();
    }

    public IActionResult OnPostToggle(int id)
    {
        // Find checks the entities the context already tracks before it queries, and an unknown id
        // is ignored.
        var log = _db.WindowsEventLogs.Find(id);
        if (log != null)
        {
            log.Enabled = !log.Enabled;
            _db.SaveChanges();
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAddFieldAsync()
    {
        if (SelectedLogId == 0 || string.IsNullOrWhiteSpace(NewFieldName))
        {
            // This path renders the page instead of redirecting, so Logs must be filled here.
            await LoadLogsAsync();
            return Page();
        }

        var log = await _db.WindowsEventLogs
            .Include(l => l.Fields)
            .FirstOrDefaultAsync(l => l.Id == SelectedLogId);

        // An unknown log id returns 404 instead of the page.
        if (log == null) return NotFound();

        log.Fields.Add(new Models.EventLogField
        {
            FieldName = NewFieldName,
            DisplayName = string.IsNullOrWhiteSpace(NewDisplayName)
                          ? NewFieldName
                          : NewDisplayName,
            DataType = NewDataType
        });

        await _db.SaveChangesAsync();

        // clear validation state to keep the form binding clean
        await LoadLogsAsync();
        ModelState.Clear();
        // Setting this in TempData carries the log id across the redirect to the next GET.
        OpenLogId = SelectedLogId;

        return RedirectToPage();
    }

    private async Task LoadLogsAsync()
    {
        // Logs are ordered by name, and each one carries its field list for the view.
        Logs = await _db.WindowsEventLogs
            .Include(l => l.Fields)
            .OrderBy(l => l.LogName)
            .ToListAsync();
    }

    public IActionResult OnPostDeleteField(int fieldId)
    {
        var field = _db.EventLogFields
            .Include(f => f.WindowsEventLog)
            .FirstOrDefault(f => f.Id == fieldId);

        if (field != null)
        {
            // The parent id is read before removal, so TempData can carry it across the redirect.
            OpenLogId = field.WindowsEventLogId;
            _db.EventLogFields.Remove(field);
            _db.SaveChanges();
        }

        return RedirectToPage();
    }
}
