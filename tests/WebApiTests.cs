/*
 * Tests the web server's first start and its agent-facing JSON API. The start test compares seeded
 * data across two apps on one content root, which therefore share one SQLite file. The API tests
 * share a single WebApp through the class fixture and call register, heartbeat and config the way
 * an agent does. They carry the client id and API key from one call to the next.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace EventLog.Tests;

public class WebStartTests
{
    [Fact]
    public void FirstStartSeedsEverythingAndASecondStartAddsNothing()
    {
        // Puts every count and the server instance id into one string through the anonymous type's
        // ToString, so a single comparison covers all of them.
        object Counts(WebApp app) => app.Db(db => new
        {
            State = db.ServerState.Select(s => s.InstanceId).Single(),
            Groups = db.Groups.Count(),
            Logs = db.WindowsEventLogs.Count(),
            Fields = db.EventLogFields.Count(),
            Configs = db.GroupEventLogConfigs.Count(c => c.LogName == "Security" && c.IncludeEventIds.StartsWith("1102,4616,4624")),
            Policies = db.GroupAuditPolicies.Count(),
            Conditions = db.GroupAuditConditions.Count(),
            Payloads = string.Join(",", db.GroupConfigPayloads.Select(p => p.Component).Distinct().OrderBy(c => c)),
            PayloadCount = db.GroupConfigPayloads.Count()
        }.ToString());

        using var first = new WebApp();
        // Creating a client starts the host, and seeding happens then, so the counts are read only
        // afterwards.
        first.CreateClient();
        var seeded = Counts(first);
        // Expected: six groups, six logs, and 77 fields of which 28 belong to Security. Each of
        // the six groups has a Security config whose include list starts alike. There are twelve
        // policies, twelve conditions, and twelve payloads over two components.
        Assert.Contains("Groups = 6, Logs = 6, Fields = 77, Configs = 6, Policies = 12, Conditions = 12, Payloads = auditPolicies,eventLogs, PayloadCount = 12", seeded.ToString());
        Assert.True(first.Db(db => db.WindowsEventLogs.Include(l => l.Fields).Single(l => l.LogName == "Security").Fields.Count) == 28);
        // Disposed here so the first host stops before the second one opens the same database.
        first.Dispose();

        // The same Root means the same data/test.db. Equal strings show the second start added
        // nothing and kept the instance id.
        using var second = new WebApp { Root = first.Root };
        second.CreateClient();
        Assert.Equal(seeded, Counts(second));
    }
}

/// <summary>
/// Every test here shares one server and database, so each test uses machine names of its own.
/// </summary>
public class AgentApiTests : IClassFixture<WebApp>
{
    private readonly WebApp _app;

    public AgentApiTests(WebApp app) => _app = app;

    /// <summary>
    /// Registers a machine and asserts status 200. The returned body carries clientId, apiKey,
    /// groupId and serverInstanceId.
    /// </summary>
    private async Task<JsonElement> Register(string machine, string group, string ip = "10.0.0.1")
    {
        var (status, body) = await _app.PostJson("/api/client/register", new { MachineName = machine, IP = ip, GroupName = group, Version = "1" });
        Assert.Equal(200, status);
        return body;
    }

    private Guid GroupId(string name) => _app.Db(db => db.Groups.Single(g => g.Name == name).Id);

    [Fact]
    public async Task RegisterPlacesAndUpdatesTheClient()
    {
        var first = await Register("REG-1", "File Servers");
        Assert.Equal(GroupId("File Servers"), first.GetProperty("groupId").GetGuid());
        Assert.Equal(_app.Db(db => db.ServerState.Single().InstanceId), first.GetProperty("serverInstanceId").GetGuid());

        // Registering a known machine again keeps its client id and updates its IP and group.
        var again = await Register("REG-1", "Workstations", "10.0.0.2");
        Assert.Equal(first.GetProperty("clientId").GetGuid(), again.GetProperty("clientId").GetGuid());
        // Registering again hands out a new key, never the one held so far, which is refused from then on.
        Assert.NotEqual(first.GetProperty("apiKey").GetString(), again.GetProperty("apiKey").GetString());
        Assert.Equal(401, (await _app.PostJson("/api/client/heartbeat", new { ClientId = again.GetProperty("clientId").GetGuid(), ApiKey = first.GetProperty("apiKey").GetString() })).Status);
        Assert.Equal(200, (await _app.PostJson("/api/client/heartbeat", new { ClientId = again.GetProperty("clientId").GetGuid(), ApiKey = again.GetProperty("apiKey").GetString() })).Status);
        var stored = _app.Db(db => db.Clients.Single(c => c.MachineName == "REG-1"));
        Assert.Equal(("10.0.0.2", GroupId("Workstations")), (stored.IP, stored.GroupId));

        // An unknown or empty group name puts the client in Default. A blank machine name gets
        // 400.
        Assert.Equal(GroupId("Default"), (await Register("REG-2", "No Such Group")).GetProperty("groupId").GetGuid());
        Assert.Equal(GroupId("Default"), (await Register("REG-3", "")).GetProperty("groupId").GetGuid());
        Assert.Equal(400, (await _app.PostJson("/api/client/register", new { MachineName = " ", IP = "1", Version = "1" })).Status);
    }

    [Fact]
    public async Task HeartbeatChecksTheKey()
    {
        var reg = await Register("HB-1", "Default");
        var id = reg.GetProperty("clientId").GetGuid();
        Assert.Equal(200, (await _app.PostJson("/api/client/heartbeat", new { ClientId = id, ApiKey = reg.GetProperty("apiKey").GetString() })).Status);
        Assert.Equal(401, (await _app.PostJson("/api/client/heartbeat", new { ClientId = id, ApiKey = "wrong" })).Status);
    }

    [Fact]
    public async Task ConfigPollSendsOnlyWhatChanged()
    {
        var reg = await Register("CFG-1", "Member Servers");
        var id = reg.GetProperty("clientId").GetGuid();
        var key = reg.GetProperty("apiKey").GetString();

        // A poll without a group id or hashes gets every component of the group, each with a
        // version, a hash and a payload.
        var (status, body) = await _app.PostJson("/api/client/config", new { ClientId = id, ApiKey = key });
        Assert.Equal(200, status);
        var updates = body.GetProperty("updates").EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
        Assert.Equal(new[] { "auditPolicies", "eventLogs" }, updates.Keys.OrderBy(k => k));
        Assert.Equal(1, updates["eventLogs"].GetProperty("version").GetInt32());
        Assert.Equal("Security", updates["eventLogs"].GetProperty("payload").GetProperty("Logs")[0].GetProperty("Name").GetString());
        var hashes = updates.ToDictionary(u => u.Key, u => u.Value.GetProperty("hash").GetString());
        var groupId = body.GetProperty("groupId").GetGuid();

        // Sending back the group id and hashes just received gets 204. Only the first poll's
        // answer wrote an audit log entry for this client.
        Assert.Equal(204, (await _app.PostJson("/api/client/config", new { ClientId = id, ApiKey = key, GroupId = groupId, Hashes = hashes })).Status);
        Assert.Equal(1, _app.Db(db => db.GroupAuditLogs.Count(l => l.ClientId == id)));

        // After the move, the old group id and hashes no longer match, so both components come
        // back along with the new group id.
        key = (await Register("CFG-1", "Application Servers")).GetProperty("apiKey").GetString();
        (status, body) = await _app.PostJson("/api/client/config", new { ClientId = id, ApiKey = key, GroupId = groupId, Hashes = hashes });
        Assert.Equal(200, status);
        Assert.Equal(GroupId("Application Servers"), body.GetProperty("groupId").GetGuid());
        Assert.Equal(2, body.GetProperty("updates").EnumerateObject().Count());

        Assert.Equal(401, (await _app.PostJson("/api/client/config", new { ClientId = id, ApiKey = "wrong" })).Status);
    }

    [Fact]
    public async Task LatestLogShowsTheNewestFileOr404()
    {
        var client = _app.CreateClient();
        // Serves the newest file in the root's logs folder. Once every file there is deleted, the
        // route answers 404.
        var text = await client.GetStringAsync("/logs/latest");
        Assert.Contains("Application started", text);

        foreach (var file in Directory.GetFiles(Path.Combine(_app.Root, "logs")))
            File.Delete(file);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/logs/latest")).StatusCode);
    }
}
