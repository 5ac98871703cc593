/*
 * Runs the real agent Worker against the test web server and a loopback TcpListener that is
 * registered as a TCP target, so registration, config polling and delivery are covered end to end.
 * Until and Next are the two waits for the agent's asynchronous work. The first test follows file
 * audit events, a group move and re-registration. The second feeds event log entries straight into
 * the worker to check filtering, spooling and the change in the process-wide Metrics counters.
 */
using System.Net;
using System.Net.Sockets;
using EventLogAgent.Service;
using EventLogAgent.Service.Models;
using EventLogAgent.Shared;
using EventLogAgent.Shared.FileAudit;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static EventLog.Tests.WebApp;

namespace EventLog.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another. The second test compares global Metrics
/// counters before and after, so MetricsTests, which changes the same counters, must not run
/// alongside it.
/// </summary>
[Collection("Metrics")]
public class AgentWorkerTests
{
    /// <summary>
    /// Calls the probe up to 100 times, 200 ms apart, about 20 seconds in all, and returns the
    /// first non-null result. The delay sits in the loop's increment, so it runs only after a miss.
    /// Throws TimeoutException if nothing turns up.
    /// </summary>
    private static async Task<T> Until<T>(Func<T> probe) where T : class
    {
        for (var i = 0; i < 100; i++, await Task.Delay(200))
            if (probe() is { } found)
                return found;
        throw new TimeoutException();
    }

    /// <summary>
    /// Accepts a fresh connection and reads one line from it within 20 seconds. Each call therefore
    /// expects the next event on a connection of its own, and if nothing arrives in time the
    /// cancelled wait throws.
    /// </summary>
    private static async Task<PartialEventLogEntry> Next(TcpListener listener)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var connection = await listener.AcceptTcpClientAsync(timeout.Token);
        return new SystemTextJsonSerializer().Deserialize<PartialEventLogEntry>(await new StreamReader(connection.GetStream()).ReadLineAsync(timeout.Token));
    }

    [Fact]
    public async Task AgentRegistersPollsAndSendsFileEventsToTheGroupsSender()
    {
        using var app = new WebApp();
        var folder = Directory.CreateTempSubdirectory("agent").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var web = await app.SignedInClient();
        // Port 0 let the OS pick a free port. That port becomes a TCP target, and the test then
        // expects the agent's events to arrive on it.
        await Submit(web, "/Targets?handler=Create", new()
        {
            ["Input.Name"] = "Listener", ["Input.Host"] = "127.0.0.1", ["Input.Port"] = $"{((IPEndPoint)listener.LocalEndpoint).Port}",
            ["Input.Protocol"] = "TCP", ["Input.Enabled"] = "true"
        }, "/Targets");
        var defaultGroup = app.Db(db => db.Groups.Single(g => g.Name == "Default").Id);
        // Gives the Default group a file audit rule named Tmp that watches the temporary folder
        // for Create operations.
        await Submit(web, $"/Groups/FileAudit?handler=Add&GroupId={defaultGroup}", new() { ["name"] = "Tmp", ["path"] = folder, ["operations"] = "Create" },
            $"/Groups/FileAudit?GroupId={defaultGroup}");

        // The server does not know this group name, so registration places the agent in Default,
        // as the assertion below checks. One-second poll and heartbeat intervals keep the waits
        // short.
        var settings = new AgentSettings { GroupName = "No Such Group", PollIntervalSeconds = 1, HeartbeatSeconds = 1 };
        using var worker = new Worker(NullLogger<Worker>.Instance, Options.Create(settings), app.CreateClient());
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // A set LastPolicyUpdateUtc is the sign that the server has handed this client its
            // configuration.
            var client = await Until(() => app.Db(db => db.Clients.SingleOrDefault(c => c.LastPolicyUpdateUtc != null)));
            Assert.Equal(defaultGroup, client.GroupId);

            // The pause gives the agent time to apply the configuration it received before the
            // file is created. A file made earlier could go unseen.
            await Task.Delay(1000);
            var file = Path.Combine(folder, "new.txt");
            File.Open(file, FileMode.CreateNew).Dispose();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var connection = await listener.AcceptTcpClientAsync(timeout.Token);
            var line = await new StreamReader(connection.GetStream()).ReadLineAsync(timeout.Token);
            var sent = new SystemTextJsonSerializer().Deserialize<FileAuditEvent>(line);
            // RuleId carries the rule's name, and Path carries the full path of the new file.
            Assert.Equal((FileOperation.Create, file, "Tmp"), (sent.Operation, sent.Path, sent.RuleId));

            // Later polls find nothing new, so the server records no further update.
            await Task.Delay(2500);
            // client still holds the value read earlier, so an equal value means the roughly two
            // later polls recorded no update.
            Assert.Equal(client.LastPolicyUpdateUtc, app.Db(db => db.Clients.Single().LastPolicyUpdateUtc));

            var workstations = app.Db(db => db.Groups.Single(g => g.Name == "Workstations").Id);
            // The move gives the client different payloads, so its next poll gets changes and a
            // new LastPolicyUpdateUtc, which the wait below looks for.
            Assert.Contains("moved to group 'Workstations'", await Submit(web, "/Groups?handler=MoveClient",
                new() { ["clientId"] = $"{client.Id}", ["groupId"] = $"{workstations}" }, "/Groups"));
            await Until(() => app.Db(db => db.Clients.SingleOrDefault(c => c.LastPolicyUpdateUtc != client.LastPolicyUpdateUtc)));

            // A server that no longer knows the agent answers 401, and the agent registers again.
            app.Db(db => db.GroupAuditLogs.ExecuteDelete() + db.Clients.ExecuteDelete());
            // A different Id shows the agent dropped its old identity and registered as a new
            // client.
            Assert.NotEqual(client.Id, (await Until(() => app.Db(db => db.Clients.SingleOrDefault()))).Id);
        }
        finally
        {
            // Runs even when an assertion fails, so neither the worker nor the listener outlives
            // the test.
            await worker.StopAsync(CancellationToken.None);
            listener.Stop();
        }
    }

    [Fact]
    public async Task AgentFiltersTheGroupsEventLogEntriesAndSpoolsWhatItCannotSend()
    {
        using var app = new WebApp();
        // Deleting the file first keeps a leftover spool from an earlier run out of this test's
        // counts.
        var spool = Path.Combine(AppContext.BaseDirectory, "spool.jsonl");
        File.Delete(spool);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var web = await app.SignedInClient();
        await Submit(web, "/Targets?handler=Create", new()
        {
            ["Input.Name"] = "Listener", ["Input.Host"] = "127.0.0.1", ["Input.Port"] = $"{port}", ["Input.Protocol"] = "TCP", ["Input.Enabled"] = "true"
        }, "/Targets");
        var group = app.Db(db => db.Groups.Single(g => g.Name == "Default").Id);
        var security = app.Db(db => db.GroupEventLogConfigs.Single(c => c.GroupId == group && c.LogName == "Security").Id);
        // Security now includes four ids, excludes 4726 and drops messages that contain "noise".
        await Submit(web, $"/Groups/EventLogs?handler=Save&id={security}", new()
        {
            ["Enabled"] = "on", ["IncludeEventIds"] = "4624,4688,4720,4726", ["ExcludeEventIds"] = "4726", ["ExcludeDescriptions"] = "noise"
        }, $"/Groups/EventLogs?groupId={group}");
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The policy is written straight to the database, bypassing the page handlers, so
            // UpdateAuditPoliciesAsync is called to bring the group's audit policies up to date.
            // It lists only 4624 and 4720.
            db.GroupAuditPolicies.Add(new GroupAuditPolicy { Id = Guid.NewGuid(), GroupId = group, Name = "Logons and new users", LogSource = "security", RuleType = "Include", Enabled = true, EventIds = "4624,4720" });
            await db.SaveChangesAsync();
            await scope.ServiceProvider.GetRequiredService<GroupConfigBuilder>().UpdateAuditPoliciesAsync(group);
        }

        var settings = new AgentSettings { GroupName = "Default", PollIntervalSeconds = 1, HeartbeatSeconds = 1 };
        using var worker = new Worker(NullLogger<Worker>.Instance, Options.Create(settings), app.CreateClient());
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Until(() => app.Db(db => db.Clients.SingleOrDefault(c => c.LastPolicyUpdateUtc != null)));
            await Task.Delay(1000);
            // Only the differences from this snapshot are checked, since the counters are
            // process-wide.
            var before = Metrics.Snapshot();
            // Builds a Security entry and hands it to OnEventLogEntry directly, with no real event
            // log involved. Xml serves only as a label to tell the delivered entries apart, and
            // targetUser fills EventData["TargetUserName"].
            void Entry(int id, string xml, string message = "An event.", string targetUser = null)
            {
                var entry = new TELLENOREventLogEntry { LogName = "Security", EventId = id, Xml = xml };
                if (targetUser != null)
                    entry.EventData["TargetUserName"] = targetUser;
                worker.OnEventLogEntry(entry, message);
            }

            // Only the first and last of these seven should arrive. 4726 is excluded by id, 1102
            // is not included, "Some NOISE here" matches "noise" despite the case, the account
            // ending in $ is dropped, and 4688 passes the log filter but no Include policy.
            Entry(4720, "kept", "A user account was created.");
            Entry(4726, "excluded id");
            Entry(1102, "not in the include list");
            Entry(4720, "excluded description", "Some NOISE here");
            Entry(4624, "computer account", targetUser: "PC01$");
            Entry(4688, "no Include policy matches");
            Entry(4624, "user account", targetUser: "alice");
            var kept = await Next(listener);
            Assert.Equal(("kept", "A user account was created.", 4720, "Security"), (kept.Xml, kept.FormattedMessage, kept.EventId, kept.LogName));
            Assert.Equal("user account", (await Next(listener)).Xml);

            // With the listener stopped, the next send fails. The failure counts as a send error,
            // the entry goes to the spool, and the wait below returns once the spool file exists.
            listener.Stop();
            Entry(4720, "spooled");
            await Until(() => File.Exists(spool) ? spool : null);
            // Reopened on the same port, because the target holds that number.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Entry(4720, "after");
            // The new entry arrives before the spooled one. The spool file is gone once the
            // spooled entry has been resent.
            Assert.Equal("after", (await Next(listener)).Xml);
            Assert.Equal("spooled", (await Next(listener)).Xml);
            Assert.False(File.Exists(spool));

            var after = Metrics.Snapshot();
            // Traced: nine entries enqueued and processed, and five drops from the first batch.
            // The four sent are kept, user account, after and the resent spooled entry. Spooled,
            // resent and send errors are one each.
            Assert.Equal((9, 9, 5, 4, 1, 1, 1), (after.Enqueued - before.Enqueued, after.Processed - before.Processed, after.Drops - before.Drops,
                after.Sent - before.Sent, after.Spooled - before.Spooled, after.Resent - before.Resent, after.SendErrors - before.SendErrors));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            listener.Stop();
        }
    }
}
