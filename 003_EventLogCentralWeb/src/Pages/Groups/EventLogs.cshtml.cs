/*
 * Razor Pages model that lists a group's event log configurations and lets users add, edit or
 * delete them. The GET handler loads the group with its logs and works out which enabled Windows
 * event logs are not yet assigned to it. Each POST handler saves its change to the database first,
 * then calls UpdateEventLogsAsync for the affected group, and redirects back to the GET page with
 * that group id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;

namespace EventLogCentral.Web.Pages.Groups
{
    public class EventLogsModel : PageModel
    {
        private readonly AppDbContext _db;
        private readonly GroupConfigBuilder _configBuilder;
        public List<GroupEventLogConfig> Logs { get; set; } = new();

        [BindProperty]
        public string NewLogName { get; set; } =  string.Empty;

        public List<string> AvailableLogs { get; set; } = new();


        public EventLogsModel(AppDbContext db, GroupConfigBuilder configBuilder)
        {
            _db = db;
            _configBuilder = configBuilder;
        }
        /// <summary>
        /// Bound on GET as well as POST, so the group id from the query or route fills this
        /// property.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public Guid GroupId { get; set; }
        public Group? Group { get; set; }

        public async Task<IActionResult> OnGetAsync(Guid groupId)
        {
            GroupId = groupId;
            Group = await _db.Groups
                .Include(g => g.EventLogs)
                .FirstOrDefaultAsync(g => g.Id == groupId);

            if (Group == null)
                return NotFound();

            Logs = Group.EventLogs.ToList();

            var allWindowsLogs = await _db.WindowsEventLogs
                .Where(l => l.Enabled)
                .OrderBy(l => l.LogName)
                .ToListAsync();

            // A hash set keeps the exclusion check cheap; with assigned {Application} and enabled
            // {Application, System}, only System is offered.
            var assignedLogNames = Group.EventLogs.Select(gl => gl.LogName).ToHashSet();

            AvailableLogs = allWindowsLogs
                .Where(l => !assignedLogNames.Contains(l.LogName))
                .Select(l => l.LogName)
                .ToList();

            return Page();
        }



        public async Task<IActionResult> OnPostAddLog(Guid groupId)
        {
            // FirstAsync throws when no group matches, whereas the GET handler returns NotFound.
            var group = await _db.Groups
                .Include(g => g.EventLogs)
                .FirstAsync(g => g.Id == groupId);

            // Blank names and names already assigned, compared case-sensitively, add nothing, but
            // the handler still redirects.
            if (!string.IsNullOrWhiteSpace(NewLogName) &&
                group.EventLogs.All(l => l.LogName != NewLogName))
            {
                group.EventLogs.Add(new GroupEventLogConfig
                {
                    LogName = NewLogName,
                    Enabled = true,
                    GroupId = groupId
                });

                await _db.SaveChangesAsync();
                await _configBuilder.UpdateEventLogsAsync(groupId);
            }

            return RedirectToPage(new { groupId });
        }

        public async Task<IActionResult> OnPostSaveAsync(Guid id)
        {
            var log = await _db.GroupEventLogConfigs.FindAsync(id);
            if (log == null)
                return NotFound();

            // A checked checkbox posts "on"; an unchecked one posts nothing, which yields false.
            log.Enabled = Request.Form["Enabled"] == "on";
            log.IncludeEventIds = Request.Form["IncludeEventIds"];
            log.ExcludeEventIds = Request.Form["ExcludeEventIds"];
            log.ExcludeDescriptions = Request.Form["ExcludeDescriptions"];

            await _db.SaveChangesAsync();
            await _configBuilder.UpdateEventLogsAsync(log.GroupId);
            return RedirectToPage(new { groupId = log.GroupId });
        }
        public async Task<IActionResult> OnPostDeleteAsync(Guid id)
        {
            var log = await _db.GroupEventLogConfigs.FindAsync(id);
            if (log != null)
            {
                // The group id is read before removal so the rebuild and redirect can still use
                // it.
                var groupId = log.GroupId;
                _db.GroupEventLogConfigs.Remove(log);
                await _db.SaveChangesAsync();
                await _configBuilder.UpdateEventLogsAsync(groupId);
                return RedirectToPage(new { groupId });
            }
            // With no matching log, it redirects without a group id.
            return RedirectToPage();
        }
    }
}
