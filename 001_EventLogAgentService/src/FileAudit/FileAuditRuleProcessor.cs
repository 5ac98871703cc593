using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Enumeration;
using EventLogAgent.Shared;
using EventLogAgent.Shared.FileAudit;

namespace EventLogAgent.Service.FileAudit
{
    /// <summary>
    /// Runs one file-audit rule: FileSystemWatchers on the rule's paths, joined with the Security-log
    /// entries handed over by <see cref="HybridFileAuditService"/>. A watcher event waits up to the
    /// rule's correlation window for an entry on the same path that names the user; what a watcher
    /// cannot see (reads, permission and owner changes, denied access) comes from the entries alone.
    /// </summary>
    public sealed class FileAuditRuleProcessor : IDisposable
    {
        // Access mask bits of file objects in 4656/4663 entries.
        private const long ReadData = 0x1, WriteData = 0x2, AppendData = 0x4, DeleteAccess = 0x10000, WriteDac = 0x40000, WriteOwner = 0x80000;
        private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(1);

        private readonly FileAuditRule _rule;
        private readonly ILogger _logger;
        private readonly Action<FileAuditEvent> _publishEvent;
        private readonly CancellationTokenSource _cts;
        private readonly FileAuditPathMatcher _matcher;
        private readonly TimeSpan _window;
        private readonly List<FileSystemWatcher> _watchers = new();
        private readonly HashSet<string> _knownDirectories = new();
        private readonly ConcurrentQueue<(FileAuditEvent Event, bool IsDir, DateTime SeenUtc)> _fswQueue = new();
        private readonly ConcurrentQueue<(TELLENOREventLogEntry Entry, string Path)> _secQueue = new();
        private readonly List<(FileAuditEvent Event, bool IsDir, DateTime SeenUtc)> _waiting = new();
        private readonly List<(TELLENOREventLogEntry Entry, string Path, DateTime SeenUtc)> _recentEntries = new();
        private readonly Dictionary<(FileOperation, string), DateTime> _lastSeen = new();
        private readonly SemaphoreSlim _signal = new(0);
        private readonly Task _work;

        public FileAuditRuleProcessor(FileAuditRule rule, ILogger? logger, Action<FileAuditEvent> publishEvent, CancellationToken token)
        {
            _rule = rule;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _publishEvent = publishEvent;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _matcher = new FileAuditPathMatcher(new[] { rule });
            _window = TimeSpan.FromSeconds(rule.MaxCorrelationWindowSeconds);

            foreach (var path in rule.Paths)
                Watch(path);

            _work = Task.Run(() => RunAsync(_cts.Token));
        }

        /// <summary>
        /// True when the path lies under the rule (directly under a rule path when not recursive)
        /// and its file name passes the rule's masks.
        /// </summary>
        public bool IsPathCandidate(string path)
        {
            if (!_matcher.Matches(path))
                return false;

            if (!_rule.Recursive)
            {
                var normalized = path.TrimEnd('\\', '/');
                var parent = Path.GetDirectoryName(normalized)?.TrimEnd('\\', '/');
                if (!_rule.Paths.Any(p => string.Equals(p.TrimEnd('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(p.TrimEnd('\\', '/'), parent, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }

            return Directory.Exists(path) || PassesMasks(path);
        }

        public void EnqueueSecurityEvent(TELLENOREventLogEntry entry, string path)
        {
            _secQueue.Enqueue((entry, path));
            Metrics.SetSecQueueDepth(_secQueue.Count);
            _signal.Release();
        }

        private void Watch(string path)
        {
            try
            {
                // A rule path may name a single file: its folder is watched for that name only.
                var isFile = File.Exists(path);
                var watcher = new FileSystemWatcher(isFile ? Path.GetDirectoryName(path)! : path)
                {
                    IncludeSubdirectories = !isFile && _rule.Recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                if (isFile)
                    watcher.Filter = Path.GetFileName(path);
                else
                    foreach (var dir in Directory.EnumerateDirectories(path, "*", _rule.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                        lock (_knownDirectories) _knownDirectories.Add(dir);

                watcher.Created += (_, e) => OnWatcherEvent(WatcherChangeTypes.Created, e.FullPath, null);
                watcher.Changed += (_, e) => OnWatcherEvent(WatcherChangeTypes.Changed, e.FullPath, null);
                watcher.Deleted += (_, e) => OnWatcherEvent(WatcherChangeTypes.Deleted, e.FullPath, null);
                watcher.Renamed += (_, e) => OnWatcherEvent(WatcherChangeTypes.Renamed, e.FullPath, e.OldFullPath);
                watcher.Error += (_, e) => _logger.LogWarning(e.GetException(), "File watcher error on {Path} (rule {RuleId})", path, _rule.Id);
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
                _logger.LogInformation("Watching {Path} for rule {RuleId} (recursive: {Recursive})", path, _rule.Id, _rule.Recursive);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cannot watch {Path} for rule {RuleId}", path, _rule.Id);
            }
        }

        private void OnWatcherEvent(WatcherChangeTypes change, string path, string? oldPath)
        {
            Metrics.IncFsaRaw();

            bool isDir;
            lock (_knownDirectories)
            {
                // A deleted folder can no longer be looked at, so folders are remembered.
                isDir = change == WatcherChangeTypes.Deleted ? _knownDirectories.Remove(path) : Directory.Exists(path);
                if (isDir && change == WatcherChangeTypes.Renamed && oldPath != null)
                    _knownDirectories.Remove(oldPath);
                if (isDir && change != WatcherChangeTypes.Deleted)
                    _knownDirectories.Add(path);
            }

            if (!isDir && !PassesMasks(path))
            {
                Metrics.IncFsaExcluded();
                return;
            }

            var operation = (change, isDir) switch
            {
                (WatcherChangeTypes.Created, false) => FileOperation.Create,
                (WatcherChangeTypes.Created, true) => FileOperation.CreateDirectory,
                (WatcherChangeTypes.Changed, false) => FileOperation.Modify,
                (WatcherChangeTypes.Changed, true) => FileOperation.ModifyDirectory,
                (WatcherChangeTypes.Deleted, false) => FileOperation.Delete,
                (WatcherChangeTypes.Deleted, true) => FileOperation.DeleteDirectory,
                (_, false) => FileOperation.Rename,
                (_, true) => FileOperation.RenameDirectory
            };
            if (!_rule.Operations.Contains(operation))
                return;

            var now = DateTime.UtcNow;
            lock (_lastSeen)
            {
                // Repeats of one operation on one path in a short span are one event.
                if (_lastSeen.TryGetValue((operation, path), out var last) && now - last < CoalesceWindow)
                {
                    _lastSeen[(operation, path)] = now;
                    Metrics.IncFsaCoalescedOut();
                    return;
                }
                _lastSeen[(operation, path)] = now;
                foreach (var stale in _lastSeen.Where(p => now - p.Value > CoalesceWindow).Select(p => p.Key).ToList())
                    _lastSeen.Remove(stale);
            }

            _fswQueue.Enqueue((new FileAuditEvent { Operation = operation, Path = path, OldPath = oldPath, Timestamp = now }, isDir, now));
            Metrics.SetFswQueueDepth(_fswQueue.Count);
            _signal.Release();
        }

        private bool PassesMasks(string path)
        {
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            if (_rule.IncludePatterns.Count > 0 && !_rule.IncludePatterns.Any(m => FileSystemName.MatchesSimpleExpression(m, name)))
                return false;
            return !_rule.ExcludePatterns.Any(m => FileSystemName.MatchesSimpleExpression(m, name));
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await _signal.WaitAsync(TimeSpan.FromMilliseconds(200), token);
                    Process(DateTime.UtcNow);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "File audit processing failed for rule {RuleId}", _rule.Id);
                }
            }
        }

        private void Process(DateTime now)
        {
            while (_secQueue.TryDequeue(out var item))
            {
                _recentEntries.Add((item.Entry, item.Path, now));
                var fromEntry = FromSecurityEntry(item.Entry, item.Path);
                if (fromEntry != null)
                    Publish(fromEntry, Directory.Exists(item.Path), fromEntry.User);
            }
            Metrics.SetSecQueueDepth(_secQueue.Count);
            _recentEntries.RemoveAll(e => now - e.SeenUtc > _window);

            while (_fswQueue.TryDequeue(out var item))
                _waiting.Add(item);
            Metrics.SetFswQueueDepth(_fswQueue.Count);

            foreach (var item in _waiting.ToList())
            {
                var match = _rule.CorrelateWithSecurityLog
                    ? _recentEntries.LastOrDefault(e => string.Equals(e.Path, item.Event.Path, StringComparison.OrdinalIgnoreCase)).Entry
                    : null;

                // Without an entry the event waits no longer than the correlation window.
                if (match == null && _rule.CorrelateWithSecurityLog && now - item.SeenUtc < _window)
                    continue;

                _waiting.Remove(item);
                var enrichment = "";
                if (match != null)
                {
                    Enrich(item.Event, match);
                    Metrics.IncFsaEnriched();
                    enrichment = item.Event.User;
                }
                Publish(item.Event, item.IsDir, enrichment);
            }
        }

        /// <summary>
        /// The operations only the Security log sees; null for an entry that gives none.
        /// </summary>
        private FileAuditEvent? FromSecurityEntry(TELLENOREventLogEntry entry, string path)
        {
            var isDir = Directory.Exists(path);
            var mask = AccessMask(entry);
            FileOperation? operation = null;
            string? data = null;

            if (entry.EntryType == EventLogEntryType.FailureAudit && entry.EventId == 4656)
            {
                operation = (mask & DeleteAccess) != 0 ? FileOperation.DeleteDenied
                    : (mask & (WriteData | AppendData)) != 0 ? FileOperation.WriteDenied
                    : (mask & ReadData) != 0 ? FileOperation.ReadDenied
                    : null;
            }
            else if (entry.EventId == 4663)
            {
                operation = (mask & WriteDac) != 0 ? (isDir ? FileOperation.FolderPermissionChange : FileOperation.FilePermissionChange)
                    : (mask & WriteOwner) != 0 ? FileOperation.TakeOwnership
                    : (mask & ReadData) != 0 && !isDir ? FileOperation.Read
                    : null;
            }
            else if (entry.EventId == 4670)
            {
                operation = isDir ? FileOperation.FolderPermissionChange : FileOperation.FilePermissionChange;
                var diff = SddlComparer.Compare(entry.EventData.GetValueOrDefault("OldSd"), entry.EventData.GetValueOrDefault("NewSd"));
                data = new SystemTextJsonSerializer().Serialize(diff);
            }

            if (operation == null || !_rule.Operations.Contains(operation.Value))
                return null;

            var ev = new FileAuditEvent { Operation = operation.Value, Path = path, Data = data, Timestamp = entry.TimeGenerated == default ? DateTime.UtcNow : entry.TimeGenerated.ToUniversalTime() };
            Enrich(ev, entry);
            return ev;
        }

        private static long AccessMask(TELLENOREventLogEntry entry)
        {
            var text = entry.EventData.GetValueOrDefault("AccessMask")?.Trim() ?? "";
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text[2..];
            return long.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var value) ? value : 0;
        }

        private static void Enrich(FileAuditEvent ev, TELLENOREventLogEntry entry)
        {
            ev.User = entry.EventData.GetValueOrDefault("SubjectUserName") ?? "";
            ev.Domain = entry.EventData.GetValueOrDefault("SubjectDomainName") ?? "";
            ev.ProcessName = entry.EventData.GetValueOrDefault("ProcessName") ?? "";
            ev.IpAddress = entry.EventData.GetValueOrDefault("IpAddress");
            ev.WorkstationName = entry.EventData.GetValueOrDefault("WorkstationName");
        }

        private void Publish(FileAuditEvent ev, bool isDir, string enrichment)
        {
            ev.Host = Environment.MachineName;
            ev.RuleId = _rule.Id;
            try
            {
                _publishEvent(ev);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Publishing {Operation} on {Path} failed", ev.Operation, ev.Path);
            }
            Metrics.AddFsaActivity(ev.Operation.ToString(), ev.Path, enrichment, isDir);
        }

        public void Dispose()
        {
            _cts.Cancel();
            foreach (var watcher in _watchers)
                watcher.Dispose();
            _watchers.Clear();
            try { _work.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            _cts.Dispose();
        }
    }
}
