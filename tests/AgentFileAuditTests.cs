/*
 * Exercises HybridFileAuditService in temporary folders. File-system watchers yield create,
 * modify, rename and delete events filtered by each rule's paths, operations and masks, while
 * Security entries passed to ProcessSecurityEvent add user, process, read, permission-change and
 * denied-write events. Events reach a concurrent queue through the callback given to the service,
 * and Await polls and drains it. AgentLookupTests covers the logon context cache's size cap,
 * expiry and removal, and the path matcher's folder rule.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using EventLogAgent.Service;
using EventLogAgent.Service.EventLogAgent.Service.Security;
using EventLogAgent.Service.FileAudit;
using EventLogAgent.Shared;
using EventLogAgent.Shared.FileAudit;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EventLog.Tests;

[Collection("Metrics")]
public class AgentFileAuditTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, deleted with everything below it in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fa").FullName;
    private readonly ConcurrentQueue<FileAuditEvent> _events = new();
    /// <summary>
    /// Set by Start; Dispose tolerates null for a test that never started the service.
    /// </summary>
    private HybridFileAuditService _service;

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private void Start(params FileAuditRule[] rules) =>
        _service = new HybridFileAuditService(rules.ToList(), NullLogger<Worker>.Instance, _events.Enqueue);

    /// <summary>
    /// Waits up to 10 seconds for count events, then 500 ms more so extra events also arrive, and
    /// returns and clears all seen; Assert.Single on the result therefore also proves no second
    /// event came.
    /// </summary>
    private List<FileAuditEvent> Await(int count)
    {
        var watch = Stopwatch.StartNew();
        while (_events.Count < count && watch.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(50);
        Thread.Sleep(500);
        var seen = _events.ToList();
        _events.Clear();
        return seen;
    }

    /// <summary>
    /// Builds a success-audit Security entry with ObjectName, AccessMask and subject user, domain
    /// and process; a null path leaves ObjectName out.
    /// </summary>
    private static TELLENOREventLogEntry Entry(int id, string path, string mask, string user = "alice")
    {
        var entry = new TELLENOREventLogEntry { EventId = id, LogName = "Security", EntryType = EventLogEntryType.SuccessAudit };
        if (path != null) entry.EventData["ObjectName"] = path;
        entry.EventData["AccessMask"] = mask;
        entry.EventData["SubjectUserName"] = user;
        entry.EventData["SubjectDomainName"] = "CORP";
        entry.EventData["ProcessName"] = @"C:\Windows\explorer.exe";
        return entry;
    }

    [Fact]
    public void WatchersReportEachOperationOnceWithinTheRule()
    {
        var docs = Dir("docs");
        var createOnly = Dir("createonly");
        var outside = Dir("outside");
        // Rule docs watches recursively for every operation on *.txt except skip*; rule create
        // watches its folder for Create only. Both have CorrelateWithSecurityLog off.
        Start(new FileAuditRule
        {
            Id = "docs", Paths = new[] { docs }, Recursive = true, CorrelateWithSecurityLog = false,
            Operations = Enum.GetValues<FileOperation>().ToHashSet(),
            IncludePatterns = new[] { "*.txt" }, ExcludePatterns = new[] { "skip*" }
        }, new FileAuditRule { Id = "create", Paths = new[] { createOnly }, CorrelateWithSecurityLog = false, Operations = { FileOperation.Create } });

        var a = Path.Combine(docs, "a.txt");
        File.Open(a, FileMode.CreateNew).Dispose();
        var created = Assert.Single(Await(1));
        Assert.Equal((FileOperation.Create, a, "docs", Environment.MachineName), (created.Operation, created.Path, created.RuleId, created.Host));

        // Two appends in a row produce a single Modify event.
        File.AppendAllText(a, "one");
        File.AppendAllText(a, "two");
        Assert.Equal(FileOperation.Modify, Assert.Single(Await(1)).Operation);

        var b = Path.Combine(docs, "b.txt");
        // A move inside the watched folder is one Rename carrying both the new and the old path.
        File.Move(a, b);
        var renamed = Assert.Single(Await(1));
        Assert.Equal((FileOperation.Rename, b, a), (renamed.Operation, renamed.Path, renamed.OldPath));

        // Of these steps only e.txt's Create is reported: skip.txt is excluded, c.log misses
        // *.txt, outside has no rule, and the create-only rule ignores the modify and delete.
        File.WriteAllText(Path.Combine(docs, "skip.txt"), "x");
        File.WriteAllText(Path.Combine(docs, "c.log"), "x");
        File.WriteAllText(Path.Combine(outside, "d.txt"), "x");
        var inCreateOnly = Path.Combine(createOnly, "e.txt");
        File.Create(inCreateOnly).Dispose();
        File.AppendAllText(inCreateOnly, "x");
        File.Delete(inCreateOnly);
        var only = Assert.Single(Await(1));
        Assert.Equal((FileOperation.Create, inCreateOnly, "create"), (only.Operation, only.Path, only.RuleId));

        var d1 = Path.Combine(docs, "d1");
        var d2 = Path.Combine(docs, "d2");
        Directory.CreateDirectory(d1);
        Await(1);
        // Await only drains the directory create and rename events here; the rename is checked
        // later in the metrics activity lines.
        Directory.Move(d1, d2);
        Await(1);
        File.Delete(b);
        Directory.Delete(d2);
        // Ordered by operation so the two deletes compare regardless of arrival order.
        Assert.Equal(
            new[] { (FileOperation.Delete, b, (string)null), (FileOperation.DeleteDirectory, d2, null) },
            Await(2).Select(e => (e.Operation, e.Path, e.OldPath)).OrderBy(e => e.Operation));
        Assert.Contains(Metrics.FsaSnapshot().RecentActivity, line => line.Contains($"| RenameDirectory | DIR | {d2} |"));
    }

    [Fact]
    public void SecurityEntriesAddWhatWatchersCannotSee()
    {
        var dir = Dir("sec");
        var file = Path.Combine(dir, "f.txt");
        File.WriteAllText(file, "x");
        // A 2-second correlation window, which the 2100 ms sleep below steps past.
        Start(new FileAuditRule
        {
            Id = "sec", Paths = new[] { dir }, MaxCorrelationWindowSeconds = 2,
            Operations = { FileOperation.Read, FileOperation.Modify, FileOperation.FilePermissionChange, FileOperation.WriteDenied }
        });

        // The 0x2 entry just before the append lends its user bob and domain CORP to the watcher's
        // Modify.
        _service.ProcessSecurityEvent(Entry(4663, file, "0x2", "bob"));
        File.AppendAllText(file, "y");
        var modified = Assert.Single(Await(1));
        Assert.Equal((FileOperation.Modify, "bob", "CORP"), (modified.Operation, modified.User, modified.Domain));

        // Once the window has passed, the 0x1 entry stands alone and becomes a Read carrying the
        // entry's user, process and rule.
        Thread.Sleep(2100);
        _service.ProcessSecurityEvent(Entry(4663, file, "0x1"));
        var read = Assert.Single(Await(1));
        Assert.Equal((FileOperation.Read, "alice", @"C:\Windows\explorer.exe", "sec"), (read.Operation, read.User, read.ProcessName, read.RuleId));

        // A 4670 entry with differing OldSd and NewSd yields a FilePermissionChange whose Data is
        // JSON starting with an added list.
        var permission = Entry(4670, file, "");
        permission.EventData["OldSd"] = "D:(A;;FA;;;BA)";
        permission.EventData["NewSd"] = "D:(A;;FA;;;BA)(A;;FR;;;BU)";
        _service.ProcessSecurityEvent(permission);
        var changed = Assert.Single(Await(1));
        Assert.Equal(FileOperation.FilePermissionChange, changed.Operation);
        Assert.StartsWith("{\"added\":[", changed.Data);

        // Of these four entries only the failure-audit 4656 yields an event; no ObjectName, a path
        // outside the rule, or a subfolder of a non-recursive rule gives none.
        var denied = Entry(4656, file, "0x2");
        denied.EntryType = EventLogEntryType.FailureAudit;
        _service.ProcessSecurityEvent(denied);
        _service.ProcessSecurityEvent(Entry(4663, null, "0x1"));
        _service.ProcessSecurityEvent(Entry(4663, Path.Combine(_root, "elsewhere.txt"), "0x1"));
        _service.ProcessSecurityEvent(Entry(4663, Path.Combine(dir, "sub", "notrecursive.txt"), "0x1"));
        Assert.Equal(FileOperation.WriteDenied, Assert.Single(Await(1)).Operation);
    }

    public void Dispose()
    {
        _service?.Dispose();
        Directory.Delete(_root, true);
    }
}

public class AgentLookupTests
{
    [Fact]
    public void LogonCacheExpiresOnReadKeepsItsCapAndRemoves()
    {
        // Cap of two and a 200 ms lifetime: adding 0x3 evicts the oldest key 0x1.
        var cache = new SecurityLogonContextCache(maxSize: 2, ttl: TimeSpan.FromMilliseconds(200));
        cache.AddOrUpdate("0x1", "10.0.0.1", "WS1");
        cache.AddOrUpdate("0x2", "10.0.0.2", "WS2");
        cache.AddOrUpdate("0x3", "10.0.0.3", "WS3");
        Assert.False(cache.TryGet("0x1", out _));
        Assert.True(cache.TryGet("0x3", out var session));
        Assert.Equal(("10.0.0.3", "WS3"), (session.IpAddress, session.WorkstationName));

        cache.Remove("0x3");
        Assert.False(cache.TryGet("0x3", out _));
        // After 300 ms the 200 ms lifetime has passed, so 0x2 is gone when read.
        Thread.Sleep(300);
        Assert.False(cache.TryGet("0x2", out _));

        // The same logons seen again and again leave the key queue bounded.
        for (var i = 0; i < 1000; i++)
            cache.AddOrUpdate($"0x{i % 2}", "10.0.0.1", "WS1");
        // Reads the private _lru queue by reflection to check that re-adding two keys 1000 times
        // keeps at most four queued keys.
        var queue = (ConcurrentQueue<string>)typeof(SecurityLogonContextCache).GetField("_lru", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(cache)!;
        Assert.True(queue.Count <= 4, $"{queue.Count} queued keys");
    }

    [Fact]
    public void PathMatcherTakesTheFolderAndWhatLiesBelowItIgnoringCase()
    {
        // The trailing backslash in C:\Data\ does not matter: the folder itself matches, while
        // C:\Database shares only the text prefix and is rejected, as are another drive and a
        // blank path.
        var matcher = new FileAuditPathMatcher(new[] { new FileAuditRule { Paths = new[] { @"C:\Data\" } } });
        Assert.True(matcher.Matches(@"c:\data\Reports\q1.xlsx"));
        Assert.True(matcher.Matches(@"C:\Data"));
        Assert.False(matcher.Matches(@"C:\Database\x.txt"));
        Assert.False(matcher.Matches(@"D:\Data\x.txt"));
        Assert.False(matcher.Matches(" "));
    }
}
