using System.Diagnostics.Eventing.Reader;
using System.Threading.Channels;
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;

namespace EventLogAgent.Service;

/// <summary>
/// Collects the group's event logs: a watcher per enabled log queues each entry, and one loop
/// filters the queue and sends what is kept, spooling a line that cannot be sent.
/// </summary>
public partial class Worker
{
    private static readonly string SpoolPath = Path.Combine(AppContext.BaseDirectory, "spool.jsonl");
    private readonly Channel<(TELLENOREventLogEntry Entry, string? Message)> _entries = Channel.CreateUnbounded<(TELLENOREventLogEntry, string?)>();
    private readonly Dictionary<string, EventLogWatcher> _logWatchers = new(StringComparer.OrdinalIgnoreCase);
    private volatile EventLogsConfig? _eventLogs;
    private volatile List<AuditPolicy> _policies = new();

    /// <summary>
    /// Takes a new eventLogs payload: subscribes to each enabled log not yet watched and drops the
    /// watchers of logs no longer listed or disabled.
    /// </summary>
    private void ApplyEventLogs(EventLogsConfig config)
    {
        foreach (var log in config.Logs)
            log.BuildIndexes();
        _eventLogs = config;

        var enabled = config.Logs.Where(l => l.Enable).Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in _logWatchers.Keys.Where(n => !enabled.Contains(n)).ToList())
        {
            _logWatchers[name].Dispose();
            _logWatchers.Remove(name);
        }

        foreach (var name in enabled.Where(n => !_logWatchers.ContainsKey(n)))
        {
            EventLogWatcher? watcher = null;
            try
            {
                watcher = new EventLogWatcher(new EventLogQuery(name, PathType.LogName));
                watcher.EventRecordWritten += (_, e) =>
                {
                    if (e.EventRecord == null)
                        return;
                    Metrics.IncSubscribed();
                    OnEventLogEntry(ToEntry(e.EventRecord), e.EventRecord.FormatDescription());
                };
                watcher.Enabled = true;
                _logWatchers[name] = watcher;
            }
            catch (Exception ex)
            {
                watcher?.Dispose();
                _logger.LogWarning("Event log {Log} cannot be read ({Message}); it is skipped", name, ex.Message);
            }
        }
    }

    /// <summary>Queues one entry of a subscribed log with its formatted message.</summary>
    internal void OnEventLogEntry(TELLENOREventLogEntry entry, string? message)
    {
        _entries.Writer.TryWrite((entry, message));
        Metrics.IncEnqueued();
    }

    private async Task ProcessEventLogEntriesAsync(CancellationToken token)
    {
        await foreach (var (entry, message) in _entries.Reader.ReadAllAsync(token))
        {
            try
            {
                var keep = EventLogFilter.Keep(_eventLogs, _policies, entry, message);
                Metrics.IncProcessed();
                if (!keep)
                {
                    Metrics.IncDrops();
                    continue;
                }

                SendEntry(new PartialEventLogEntry
                {
                    ReceivedTimestamp = DateTime.UtcNow,
                    Xml = entry.Xml,
                    FormattedMessage = message,
                    EventId = entry.EventId,
                    LogName = entry.LogName
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("Event log entry not processed ({Entry}): {Message}", entry, ex.Message);
            }
        }
    }

    /// <summary>
    /// Sends the entry, or spools it when that fails; after a send that succeeds, the spooled
    /// entries are sent again.
    /// </summary>
    private void SendEntry(PartialEventLogEntry entry)
    {
        var line = _json.Serialize(entry);
        if (!Send(line))
        {
            Spool(line);
            return;
        }
        if (!File.Exists(SpoolPath))
            return;

        var spooled = _json.DeserializeAllLines(File.ReadAllLines(SpoolPath));
        File.Delete(SpoolPath);
        foreach (var old in spooled)
        {
            line = _json.Serialize(old);
            if (Send(line))
                Metrics.IncResent();
            else
                Spool(line);
        }
    }

    private static void Spool(string line)
    {
        File.AppendAllText(SpoolPath, line + Environment.NewLine);
        Metrics.IncSpooled();
    }
}
