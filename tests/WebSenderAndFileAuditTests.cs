/*
 * Drives the web app end to end through the shared WebApp fixture. Signed-in form posts create
 * senders and file-audit rules, then a newly registered agent's config poll shows what reaches it.
 * FirstPoll registers a machine in a named group, uses the returned clientId and apiKey to request
 * config, and returns one component's payload from updates. Database lookups by name supply the
 * ids that later form posts need, so each step relies on the earlier ones having saved their rows.
 */
using System.Text.Json;
using Xunit;
using static EventLog.Tests.WebApp;

namespace EventLog.Tests;

public class WebSenderAndFileAuditTests : IClassFixture<WebApp>
{
    private readonly WebApp _app;

    public WebSenderAndFileAuditTests(WebApp app) => _app = app;

    /// <summary>
    /// Single throws unless exactly one group has this name, so each named group must already exist
    /// in the fixture's database.
    /// </summary>
    private Guid GroupId(string name) => _app.Db(db => db.Groups.Single(g => g.Name == name).Id);

    /// <summary>
    /// Registration must come first because the config request is authenticated with the clientId
    /// and apiKey it returns. The tests call this again with the same machine name and expect the
    /// payload to reflect the current settings.
    /// </summary>
    private async Task<JsonElement> FirstPoll(string machine, string group, string component)
    {
        var (_, reg) = await _app.PostJson("/api/client/register", new { MachineName = machine, IP = "1", GroupName = group, Version = "1" });
        var (_, body) = await _app.PostJson("/api/client/config", new { ClientId = reg.GetProperty("clientId").GetGuid(), ApiKey = reg.GetProperty("apiKey").GetString() });
        return body.GetProperty("updates").GetProperty(component).GetProperty("payload");
    }

    /// <summary>
    /// Builds the sender create form with Input.-prefixed field names. Protocol and enabled state
    /// are fixed, so only the name, host and port vary between calls.
    /// </summary>
    private static Dictionary<string, string> Target(string name, string host, string port) => new()
    {
        ["Input.Name"] = name, ["Input.Host"] = host, ["Input.Port"] = port, ["Input.Protocol"] = "TCP", ["Input.Enabled"] = "true"
    };

    [Fact]
    public async Task SendersReachTheGroupsThatUseThem()
    {
        var client = await _app.SignedInClient();
        // A whitespace-only name must be rejected with a validation message.
        Assert.Contains("Sender name is required.", await Submit(client, "/Targets?handler=Create", Target(" ", "h", "1"), "/Targets"));
        await Submit(client, "/Targets?handler=Create", Target("Assigned", "assigned.local", "6514"), "/Targets");
        await Submit(client, "/Targets?handler=Create", Target("Latest", "latest.local", "514"), "/Targets");
        var assigned = _app.Db(db => db.Targets.Single(t => t.Name == "Assigned").Id);
        await Submit(client, "/Groups?handler=UpdateSender", new() { ["groupId"] = $"{GroupId("File Servers")}", ["senderId"] = $"{assigned}" }, "/Groups");

        var sender = await FirstPoll("SND-1", "File Servers", "sender");
        Assert.Equal(("assigned.local", 6514), (sender.GetProperty("Host").GetString(), sender.GetProperty("Port").GetInt32()));
        // Workstations has no assigned sender, yet its agent is expected to receive the Latest
        // sender's host.
        Assert.Equal("latest.local", (await FirstPoll("SND-2", "Workstations", "sender")).GetProperty("Host").GetString());

        // After Assigned is disabled, File Servers is expected to fall back to Latest as well.
        Assert.Contains("Sender 'Assigned' disabled.", await Submit(client, $"/Targets?handler=Toggle&id={assigned}", new(), "/Targets"));
        Assert.Equal("latest.local", (await FirstPoll("SND-1", "File Servers", "sender")).GetProperty("Host").GetString());
    }

    [Fact]
    public async Task FileAuditRulesReachTheAgents()
    {
        var client = await _app.SignedInClient();
        var id = GroupId("Application Servers");
        var page = $"/Groups/FileAudit?GroupId={id}";
        Assert.Contains("Path is required.", await Submit(client, $"/Groups/FileAudit?handler=Add&GroupId={id}", new() { ["name"] = "x", ["path"] = " " }, page));
        // Comma-separated patterns are expected to arrive as trimmed string arrays. For example,
        // "*.docx, *.xlsx" becomes ["*.docx","*.xlsx"].
        await Submit(client, $"/Groups/FileAudit?handler=Add&GroupId={id}", new()
        {
            ["name"] = "Docs", ["path"] = "/srv/docs", ["recursive"] = "true", ["operations"] = "Create", ["includePatterns"] = "*.docx, *.xlsx", ["excludePatterns"] = "~$*"
        }, page);
        // Leaves recursive and the patterns unset, and only its operations are checked.
        await Submit(client, $"/Groups/FileAudit?handler=Add&GroupId={id}", new() { ["name"] = "Logs", ["path"] = "/srv/logs", ["operations"] = "Modify" }, page);

        var rules = (await FirstPoll("FA-1", "Application Servers", "fileAudit")).GetProperty("fileAuditRules");
        // The rule is compared as raw JSON text, so property order, camelCase names and value
        // types must all match exactly.
        Assert.Equal("{\"name\":\"Docs\",\"path\":\"/srv/docs\",\"recursive\":true,\"operations\":[\"Create\"],\"includePatterns\":[\"*.docx\",\"*.xlsx\"],\"excludePatterns\":[\"~$*\"]}", rules[0].GetRawText());
        Assert.Equal("Modify", rules[1].GetProperty("operations")[0].GetString());

        var docs = _app.Db(db => db.GroupFileAuditRules.Single(r => r.Name == "Docs").Id);
        // Deleting Docs must leave Logs as the only rule sent.
        await Submit(client, $"/Groups/FileAudit?handler=Delete&GroupId={id}&id={docs}", new(), page);
        rules = (await FirstPoll("FA-1", "Application Servers", "fileAudit")).GetProperty("fileAuditRules");
        Assert.Equal("Logs", Assert.Single(rules.EnumerateArray()).GetProperty("name").GetString());
    }
}
