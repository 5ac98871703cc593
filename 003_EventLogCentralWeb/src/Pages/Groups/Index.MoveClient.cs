using Microsoft.AspNetCore.Mvc;

namespace EventLogCentral.Web.Pages.Groups;

public partial class IndexModel
{
    /// <summary>
    /// Moves a client to another group; its next config poll brings that group's payloads.
    /// </summary>
    public async Task<IActionResult> OnPostMoveClientAsync(Guid clientId, Guid groupId)
    {
        var client = await _db.Clients.FindAsync(clientId);
        var group = await _db.Groups.FindAsync(groupId);
        if (client == null || group == null)
        {
            StatusMessage = "Client or group not found.";
            return RedirectToPage();
        }

        client.GroupId = group.Id;
        await _db.SaveChangesAsync();

        StatusMessage = $"Client '{client.MachineName}' moved to group '{group.Name}'.";
        return RedirectToPage();
    }
}
