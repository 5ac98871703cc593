using System.Net;
using System.Net.Sockets;
using EventLogAgent.Service;
using EventLogAgent.Service.Models;
using EventLogAgent.Shared;
using EventLogAgent.Shared.FileAudit;
using EventLogCentral.Web.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static EventLog.Tests.WebApp;

namespace EventLog.Tests;

public class AgentWorkerTests
{
    private static async Task<T> Until<T>(Func<T> probe) where T : class
    {
        for (var i = 0; i < 100; i++, await Task.Delay(200))
            if (probe() is { } found)
                return found;
        throw new TimeoutException();
    }

    [Fact]
    public async Task AgentRegistersPollsAndSendsFileEventsToTheGroupsSender()
    {
        using var app = new WebApp();
        var folder = Directory.CreateTempSubdirectory("agent").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var web = await app.SignedInClient();
        await Submit(web, "/Targets?handler=Create", new()
        {
            ["Input.Name"] = "Listener", ["Input.Host"] = "127.0.0.1", ["Input.Port"] = $"{((IPEndPoint)listener.LocalEndpoint).Port}",
            ["Input.Protocol"] = "TCP", ["Input.Enabled"] = "true"
        }, "/Targets");
        var defaultGroup = app.Db(db => db.Groups.Single(g => g.Name == "Default").Id);
        await Submit(web, $"/Groups/FileAudit?handler=Add&GroupId={defaultGroup}", new() { ["name"] = "Tmp", ["path"] = folder, ["operations"] = "Create" },
            $"/Groups/FileAudit?GroupId={defaultGroup}");

        var settings = new AgentSettings { GroupName = "No Such Group", PollIntervalSeconds = 1, HeartbeatSeconds = 1 };
        using var worker = new Worker(NullLogger<Worker>.Instance, Options.Create(settings), app.CreateClient());
        await worker.StartAsync(CancellationToken.None);
        try
        {
            var client = await Until(() => app.Db(db => db.Clients.SingleOrDefault(c => c.LastPolicyUpdateUtc != null)));
            Assert.Equal(defaultGroup, client.GroupId);

            await Task.Delay(1000);
            var file = Path.Combine(folder, "new.txt");
            File.Open(file, FileMode.CreateNew).Dispose();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var connection = await listener.AcceptTcpClientAsync(timeout.Token);
            var line = await new StreamReader(connection.GetStream()).ReadLineAsync(timeout.Token);
            var sent = new SystemTextJsonSerializer().Deserialize<FileAuditEvent>(line);
            Assert.Equal((FileOperation.Create, file, "Tmp"), (sent.Operation, sent.Path, sent.RuleId));

            // Later polls find nothing new, so the server records no further update.
            await Task.Delay(2500);
            Assert.Equal(client.LastPolicyUpdateUtc, app.Db(db => db.Clients.Single().LastPolicyUpdateUtc));

            var workstations = app.Db(db => db.Groups.Single(g => g.Name == "Workstations").Id);
            Assert.Contains("moved to group 'Workstations'", await Submit(web, "/Groups?handler=MoveClient",
                new() { ["clientId"] = $"{client.Id}", ["groupId"] = $"{workstations}" }, "/Groups"));
            await Until(() => app.Db(db => db.Clients.SingleOrDefault(c => c.LastPolicyUpdateUtc != client.LastPolicyUpdateUtc)));

            // A server that no longer knows the agent answers 401, and the agent registers again.
            app.Db(db => db.Clients.ExecuteDelete());
            Assert.NotEqual(client.Id, (await Until(() => app.Db(db => db.Clients.SingleOrDefault()))).Id);
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            listener.Stop();
        }
    }
}
