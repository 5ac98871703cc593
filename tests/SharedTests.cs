/*
 * Unit tests for shared agent pieces: the JSON serializer's property naming and line-by-line
 * reading, the id sets LogConfig builds, the audit field catalog and its operator table, the SID
 * helpers, and the process-wide Metrics counters and activity list.
 */
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;
using Xunit;

namespace EventLog.Tests;

public class SerializerTests
{
    private readonly SystemTextJsonSerializer _json = new();

    [Fact]
    public void ConfigRoundTripKeepsExplicitNamesAndCamelCasesTheRest()
    {
        var config = new FileAuditConfig
        {
            Version = 3,
            FileAuditRules = { new FileAuditRuleConfig { Name = "Docs", Path = "/data", Operations = { "Create" } } }
        };
        var text = _json.Serialize(config);
        // FileAuditConfig and its rules come out camelCased. SenderConfig below keeps Host and
        // Port as written, and Version is absent from its output.
        Assert.Contains("\"fileAuditRules\":[{\"name\":\"Docs\",\"path\":\"/data\"", text);

        var sender = _json.Serialize(new SenderConfig { Host = "h", Port = 514 });
        Assert.Contains("\"Host\":\"h\",\"Port\":514", sender);
        Assert.DoesNotContain("Version", sender);

        // Reading the text back restores the version and the single rule's single operation.
        var back = _json.Deserialize<FileAuditConfig>(text);
        Assert.Equal(3, back.Version);
        Assert.Equal("Create", Assert.Single(back.FileAuditRules).Operations.Single());
    }

    [Fact]
    public void DeserializeAllLinesSkipsBlankNullAndMalformedLines()
    {
        // Of these six lines, two are valid objects, two are blank, one is a JSON null and one is
        // broken. Only the two objects come back, in input order.
        var lines = new[] { "{\"eventId\":4624,\"logName\":\"Security\"}", "", "  ", "null", "{broken", "{\"eventId\":1}" };
        var entries = _json.DeserializeAllLines(lines);
        Assert.Equal(new[] { 4624, 1 }, entries.Select(e => e.EventId));
        Assert.Equal("Security", entries[0].LogName);
    }

    [Fact]
    public void BuildIndexesFillsTheSetsFromTheLists()
    {
        // The duplicate 4624 lands once in the set. An empty ExcludeEventIds leaves its set null
        // rather than empty.
        var log = new LogConfig { IncludeEventIds = { 4624, 4625, 4624 } };
        log.BuildIndexes();
        Assert.Equal(new HashSet<int> { 4624, 4625 }, log.IncludeEventIdSet);
        Assert.Null(log.ExcludeEventIdSet);
    }
}

public class CatalogAndSidTests
{
    [Fact]
    public void FieldLookupIgnoresCaseAndGivesOperatorsOfItsType()
    {
        // Names match whatever their case. The integer field allows GreaterThan, the type of
        // targetusername does not allow NotEquals, and an unknown name returns false.
        Assert.True(AuditFieldCatalog.TryGet("logontype", out var def));
        Assert.Equal(AuditFieldType.Integer, def.FieldType);
        Assert.Contains("GreaterThan", AuditOperators.Allowed[def.FieldType]);
        Assert.True(AuditFieldCatalog.TryGet("targetusername", out def));
        Assert.DoesNotContain("NotEquals", AuditOperators.Allowed[def.FieldType]);
        Assert.False(AuditFieldCatalog.TryGet("Nope", out _));
    }

    [Fact]
    public void SidLookupsFallBackWithoutAdvapi()
    {
        // Without advapi, a name gives an empty SID, and GetName hands back a "*"-prefixed SID
        // without the star.
        Assert.Equal(string.Empty, BLBSIDHandler.GetSid("Administrator"));
        Assert.Equal(string.Empty, BLBSIDHandler.GetSid("   "));
        Assert.Equal("S-1-5-18", BLBSIDHandler.GetName("*S-1-5-18"));
    }
}

/// <summary>
/// Shares a collection with AgentWorkerTests so that the two never change the global counters at
/// the same time.
/// </summary>
[Collection("Metrics")]
public class MetricsTests
{
    [Fact]
    public void CountersAddUpAndActivityKeepsTheNewest200()
    {
        var before = Metrics.Snapshot();
        Metrics.IncSent();
        Metrics.IncSent(2);
        Metrics.IncDrops(5);
        var after = Metrics.Snapshot();
        Assert.Equal(3, after.Sent - before.Sent);
        Assert.Equal(5, after.Drops - before.Drops);

        Metrics.SetFswQueueDepth(7);
        Metrics.SetSecQueueDepth(9);
        // 250 entries go in and 200 stay: the oldest kept is /p/50 and the newest is /p/249.
        for (var i = 0; i < 250; i++)
            Metrics.AddFsaActivity("Create", $"/p/{i}", "", false);
        var fsa = Metrics.FsaSnapshot();
        Assert.Equal((7, 9), (fsa.FswQueueDepth, fsa.SecQueueDepth));
        Assert.Equal(200, fsa.RecentActivity.Length);
        Assert.EndsWith("| FILE | /p/249 | ", fsa.RecentActivity[^1]);
        Assert.Contains("/p/50 ", fsa.RecentActivity[0]);
    }
}
