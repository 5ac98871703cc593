/*
 * Drives the Razor pages with signed-in clients, posting forms through Submit. Each test checks
 * both the page shown afterwards and the rows behind it. All tests share one WebApp. Payload reads
 * the JSON a group stores for one component, which lets the tests see page edits reach the config
 * agents poll for. Some tests call the agent API to create the clients and audit log entries the
 * pages then show.
 */
using EventLogCentral.Web.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static EventLog.Tests.WebApp;

namespace EventLog.Tests;

public class WebPagesTests : IClassFixture<WebApp>
{
    private readonly WebApp _app;

    public WebPagesTests(WebApp app) => _app = app;

    private Guid GroupId(string name) => _app.Db(db => db.Groups.Single(g => g.Name == name).Id);

    /// <summary>
    /// Expects exactly one payload row per group and component, and throws otherwise.
    /// </summary>
    private string Payload(Guid groupId, string component) =>
        _app.Db(db => db.GroupConfigPayloads.Single(p => p.GroupId == groupId && p.Component == component).JsonPayload);

    [Fact]
    public async Task PublicPagesOpenAndSignedOutUsersAreSentToTheLogin()
    {
        var client = _app.CreateClient();
        // These pages open without signing in and render the layout's navigation link.
        foreach (var page in new[] { "/", "/Privacy", "/Error" })
            Assert.Contains("Windows event logs</a>", await client.GetStringAsync(page));

        // The client follows redirects, so the final request URI shows where each protected page
        // ended up: the login page, which also renders the layout.
        foreach (var page in new[] { "/Groups", "/Logs", $"/Groups/Policies?GroupId={GroupId("Default")}" })
        {
            var response = await client.GetAsync(page);
            Assert.Equal("/Identity/Account/Login", response.RequestMessage!.RequestUri!.AbsolutePath);
            Assert.Contains("Audit logs</a>", await response.Content.ReadAsStringAsync());
        }

        var signedIn = await _app.SignedInClient();
        Assert.Contains("Signed in as", await signedIn.GetStringAsync("/Groups"));
    }

    [Fact]
    public async Task GroupsCreateRenameRetargetAndDelete()
    {
        var client = await _app.SignedInClient();
        // A blank name comes back as a message on the page, not an error status; Submit would
        // throw on an error status.
        Assert.Contains("Group name is required.", await Submit(client, "/Groups?handler=Create", new() { ["name"] = " " }, "/Groups"));
        Assert.Contains("Group 'Pages A' created", await Submit(client, "/Groups?handler=Create", new() { ["name"] = "Pages A", ["description"] = "d" }, "/Groups"));
        var id = GroupId("Pages A");
        Assert.Contains("Group 'Pages B' updated", await Submit(client, "/Groups?handler=Update", new() { ["groupId"] = $"{id}", ["name"] = "Pages B" }, "/Groups"));
        // An empty senderId puts the group back on the default sender.
        Assert.Contains("Group 'Pages B' set to use default sender.", await Submit(client, "/Groups?handler=UpdateSender", new() { ["groupId"] = $"{id}", ["senderId"] = "" }, "/Groups"));

        // One registered client is enough to block the delete. The refusal gives the count and
        // lists the machine.
        await _app.PostJson("/api/client/register", new { MachineName = "PAGES-PC", IP = "1", GroupName = "Pages B", Version = "1" });
        var page = await Submit(client, "/Groups?handler=Delete", new() { ["groupId"] = $"{id}" }, "/Groups");
        Assert.Contains("Cannot delete group 'Pages B' because it has 1 assigned client(s).", page);
        Assert.Contains("PAGES-PC", page);

        // A group its clients have left keeps their audit log entries until it is deleted.
        var reg = (await _app.PostJson("/api/client/register", new { MachineName = "PAGES-DC", IP = "1", GroupName = "Domain Controllers", Version = "1" })).Body;
        // This poll writes a "Sent to PAGES-DC" audit log entry for Domain Controllers. The second
        // registration then moves the machine out, leaving the group empty.
        await _app.PostJson("/api/client/config", new { ClientId = reg.GetProperty("clientId").GetGuid(), ApiKey = reg.GetProperty("apiKey").GetString() });
        await _app.PostJson("/api/client/register", new { MachineName = "PAGES-DC", IP = "1", GroupName = "Workstations", Version = "1" });
        var seeded = GroupId("Domain Controllers");
        Assert.Contains("Group 'Domain Controllers' deleted", await Submit(client, "/Groups?handler=Delete", new() { ["groupId"] = $"{seeded}" }, "/Groups"));
        // Deleting the group removes its policies and event log configs, while the audit log entry
        // stays with a null group id.
        Assert.Equal(0, _app.Db(db => db.GroupAuditPolicies.Count(p => p.GroupId == seeded) + db.GroupEventLogConfigs.Count(c => c.GroupId == seeded)));
        Assert.Null(_app.Db(db => db.GroupAuditLogs.Single(l => l.Message.StartsWith("Sent to PAGES-DC")).GroupId));
    }

    [Fact]
    public async Task GroupEventLogsAddSaveAndDelete()
    {
        var client = await _app.SignedInClient();
        var id = GroupId("Member Servers");
        var url = $"/Groups/EventLogs?groupId={id}";
        Assert.Contains("<option value=\"System\">", await client.GetStringAsync(url));

        // An empty name adds nothing: after System is added, the group has two configs, its seeded
        // one and System.
        await Submit(client, $"/Groups/EventLogs?handler=AddLog&groupId={id}", new() { ["NewLogName"] = "" }, url);
        Assert.Contains("System</td>", await Submit(client, $"/Groups/EventLogs?handler=AddLog&groupId={id}", new() { ["NewLogName"] = "System" }, url));
        Assert.Equal(2, _app.Db(db => db.GroupEventLogConfigs.Count(c => c.GroupId == id)));
        Assert.Contains("\"Name\":\"System\"", Payload(id, "eventLogs"));

        var logId = _app.Db(db => db.GroupEventLogConfigs.Single(c => c.GroupId == id && c.LogName == "System").Id);
        // An empty ExcludeEventIds is stored as an empty array, and the include ids keep the order
        // typed, 7045 before 7036.
        await Submit(client, $"/Groups/EventLogs?handler=Save&id={logId}", new()
        {
            ["Enabled"] = "on", ["IncludeEventIds"] = "7045,7036", ["ExcludeEventIds"] = "", ["ExcludeDescriptions"] = "noise"
        }, url);
        Assert.Contains("{\"Name\":\"System\",\"Enable\":true,\"ExcludeEventIds\":[],\"IncludeEventIds\":[7045,7036],\"ExcludeDescriptions\":[\"noise\"]}", Payload(id, "eventLogs"));

        // Deleting the config removes it from both the page and the payload.
        Assert.DoesNotContain("System</td>", await Submit(client, $"/Groups/EventLogs?handler=Delete&id={logId}", new(), url));
        Assert.DoesNotContain("\"System\"", Payload(id, "eventLogs"));
    }

    [Fact]
    public async Task GroupPoliciesCreateAndDelete()
    {
        var client = await _app.SignedInClient();
        var id = GroupId("File Servers");
        var url = $"/Groups/Policies?GroupId={id}";
        // With no name given, the policy is named from its log source and rule type.
        Assert.Contains("Policy 'Security Include Policy' created", await Submit(client, $"/Groups/Policies?handler=Create&GroupId={id}", new()
        {
            ["LogSource"] = "Security", ["RuleType"] = "Include", ["Enabled"] = "true"
        }, url));
        // Audit policy payloads use a camelCase "name", unlike the "Name" in event log payloads.
        Assert.Contains("\"name\":\"Security Include Policy\"", Payload(id, "auditPolicies"));

        var seeded = _app.Db(db => db.GroupAuditPolicies.Single(p => p.GroupId == id && p.Name == "Exclude Logon Noise Events").Id);
        // The seeded policy belongs to File Servers, so posting it with Default's id is refused
        // and the policy stays. The matching group id then deletes it.
        var form = new Dictionary<string, string> { ["policyId"] = $"{seeded}", ["groupId"] = $"{GroupId("Default")}" };
        Assert.Contains("Policy does not belong to this group.", await Submit(client, "/Groups/Policies?handler=Delete", form, url));
        form["groupId"] = $"{id}";
        Assert.Contains("Policy 'Exclude Logon Noise Events' deleted", await Submit(client, "/Groups/Policies?handler=Delete", form, url));
        Assert.DoesNotContain("Exclude Logon Noise Events", Payload(id, "auditPolicies"));
    }

    [Fact]
    public async Task WindowsEventLogsAndTheirFields()
    {
        var client = await _app.SignedInClient();
        // A log name may contain a slash.
        Assert.Contains("Custom/Log</td>", await Submit(client, "/Logs?handler=Create", new() { ["NewLogName"] = "Custom/Log" }, "/Logs"));
        var id = _app.Db(db => db.WindowsEventLogs.Single(l => l.LogName == "Custom/Log").Id);
        // The toggle leaves the new log disabled.
        await Submit(client, $"/Logs?handler=Toggle&id={id}", new(), "/Logs");
        Assert.False(_app.Db(db => db.WindowsEventLogs.Single(l => l.Id == id).Enabled));

        // Id 0 names no log. The page still comes back, and no field is added, as the Single query
        // below finds only the field added next.
        Assert.Contains("Windows event logs</h1>", await Submit(client, "/Logs?handler=AddField", new() { ["SelectedLogId"] = "0", ["NewFieldName"] = "Foo" }, "/Logs"));
        // The field's DisplayName is taken from NewFieldName.
        await Submit(client, "/Logs?handler=AddField", new() { ["SelectedLogId"] = $"{id}", ["NewFieldName"] = "Foo", ["NewDataType"] = "string" }, "/Logs");
        var field = _app.Db(db => db.EventLogFields.Single(f => f.WindowsEventLogId == id));
        Assert.Equal("Foo", field.DisplayName);
        await Submit(client, $"/Logs?handler=DeleteField&fieldId={field.Id}", new(), "/Logs");
        Assert.Equal(0, _app.Db(db => db.EventLogFields.Count(f => f.WindowsEventLogId == id)));

        var seeded = _app.Db(db => db.WindowsEventLogs.Single(l => l.LogName == "Application").Id);
        // Deleting a seeded log also removes its fields.
        Assert.DoesNotContain("Application</td>", await Submit(client, $"/Logs?handler=Delete&id={seeded}", new(), "/Logs"));
        Assert.Equal(0, _app.Db(db => db.EventLogFields.Count(f => f.WindowsEventLogId == seeded)));
    }

    [Fact]
    public async Task AuditLogsFilterByClientAndGroup()
    {
        // Each machine registers into its own group and polls once, which gives one "Sent to"
        // entry per machine.
        foreach (var (machine, group) in new[] { ("AUDIT-PC", "Application Servers"), ("AUDIT-WS", "Workstations") })
        {
            var reg = (await _app.PostJson("/api/client/register", new { MachineName = machine, IP = "1", GroupName = group, Version = "1" })).Body;
            var poll = new { ClientId = reg.GetProperty("clientId").GetGuid(), ApiKey = reg.GetProperty("apiKey").GetString() };
            Assert.Equal(200, (await _app.PostJson("/api/client/config", poll)).Status);
        }
        var clientId = _app.Db(db => db.Clients.Single(c => c.MachineName == "AUDIT-PC").Id);
        // /AuditLogs is read by a client that has not signed in.
        var client = _app.CreateClient();
        var all = await client.GetStringAsync("/AuditLogs");
        // Both components at version 1, in either order. The trailing "<" shows nothing else
        // follows in the message.
        Assert.Matches("Sent to AUDIT-PC: (eventLogs|auditPolicies) v1, (eventLogs|auditPolicies) v1<", all);
        Assert.Contains("Sent to AUDIT-WS: ", all);
        // The GroupId and ClientId filters each leave only AUDIT-PC's entry.
        var byGroup = await client.GetStringAsync($"/AuditLogs?GroupId={GroupId("Application Servers")}");
        Assert.Contains("Sent to AUDIT-PC: ", byGroup);
        Assert.DoesNotContain("Sent to AUDIT-WS: ", byGroup);
        var byClient = await client.GetStringAsync($"/AuditLogs?ClientId={clientId}");
        Assert.Contains("Sent to AUDIT-PC: ", byClient);
        Assert.DoesNotContain("Sent to AUDIT-WS: ", byClient);
    }
}
