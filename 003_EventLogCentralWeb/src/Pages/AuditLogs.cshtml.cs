/*
 * Shows group audit log entries, newest first and capped at 500, with optional client and group
 * filters bound from the query string. It also loads every client, sorted by machine name, and
 * every group, sorted by name, for the page.
 */
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace EventLogCentral.Web.Pages
{
    public class AuditLogsModel : PageModel
    {
        private readonly AppDbContext _db;

        public List<GroupAuditLog> Logs { get; set; } = new();
        public List<Client> Clients { get; set; } = new();
        public List<Group> Groups { get; set; } = new();

        public AuditLogsModel(AppDbContext db)
        {
            _db = db;
        }

        [BindProperty(SupportsGet = true)]
        public Guid? ClientId { get; set; }

        [BindProperty(SupportsGet = true)]
        public Guid? GroupId { get; set; }

        public async Task OnGetAsync()
        {
            Clients = await _db.Clients.OrderBy(c => c.MachineName).ToListAsync();
            Groups = await _db.Groups.OrderBy(g => g.Name).ToListAsync();
            // Include loads each entry's Client and Group in the same query. The filters added
            // below combine with AND, so setting both ids keeps only entries that match both.
            var query = _db.GroupAuditLogs
                .Include(l => l.Client)
                .Include(l => l.Group)
                .AsQueryable();

            if (ClientId.HasValue)
            {
                query = query.Where(l => l.ClientId == ClientId);
            }

            if (GroupId.HasValue)
            {
                query = query.Where(l => l.GroupId == GroupId);
            }

            Logs = await query
                .OrderByDescending(l => l.Timestamp)
                .Take(500)
                .ToListAsync();
        }
    }
}
