/*
 * Process-wide counters for the event pipeline and the file-system audit path, updated without
 * locks through Interlocked and read back through snapshot methods. Callers may increment from any
 * thread. Snapshot and FsaSnapshot read each counter atomically but not all at the same instant,
 * so totals can be slightly out of step with each other. A bounded queue keeps the latest activity
 * strings for display.
 */
using System.Collections.Concurrent;

namespace EventLogAgent.Shared
{
    public static class Metrics
    {
        /// <summary>
        /// The counters are longs so that Interlocked.Add and Interlocked.Read apply; each Inc
        /// method takes n, so a batch counts in one call and a negative n lowers the count.
        /// </summary>
        private static long _subscribed;
        private static long _enqueued;
        private static long _processed;
        private static long _sent;
        private static long _spooled;
        private static long _resent;
        private static long _sendErrors;
        private static long _drops;

        private static readonly ConcurrentQueue<string> _fsaActivity = new();
        private static long _fsaRaw;
        private static long _fsaExcluded;
        private static long _fsaCoalescedOut;
        private static long _fsaEnriched;
        /// <summary>
        /// Queue depths are gauges that are overwritten rather than summed; plain int writes and
        /// reads are atomic but not synchronized, so a reader may see a slightly older value.
        /// </summary>
        private static int  _fswQueueDepth;
        private static int  _secQueueDepth;
        /// <summary>
        /// Cap on _fsaActivity; AddFsaActivity trims the queue back to this many entries.
        /// </summary>
        private const int ActivityCapacity = 200;

        public static void IncSubscribed(long n = 1)  => Interlocked.Add(ref _subscribed, n);
        public static void IncEnqueued(long n = 1)    => Interlocked.Add(ref _enqueued, n);
        public static void IncProcessed(long n = 1)   => Interlocked.Add(ref _processed, n);
        public static void IncSent(long n = 1)        => Interlocked.Add(ref _sent, n);
        public static void IncSpooled(long n = 1)     => Interlocked.Add(ref _spooled, n);
        public static void IncResent(long n = 1)      => Interlocked.Add(ref _resent, n);
        public static void IncSendErrors(long n = 1)  => Interlocked.Add(ref _sendErrors, n);
        public static void IncDrops(long n = 1)       => Interlocked.Add(ref _drops, n);

        public static (long Subscribed, long Enqueued, long Processed, long Sent, long Spooled, long Resent, long SendErrors, long Drops) Snapshot()
            => (Interlocked.Read(ref _subscribed), Interlocked.Read(ref _enqueued), Interlocked.Read(ref _processed),
                Interlocked.Read(ref _sent), Interlocked.Read(ref _spooled), Interlocked.Read(ref _resent),
                Interlocked.Read(ref _sendErrors), Interlocked.Read(ref _drops));

        public static void IncFsaRaw(long n = 1)            => Interlocked.Add(ref _fsaRaw, n);
        public static void IncFsaExcluded(long n = 1)       => Interlocked.Add(ref _fsaExcluded, n);
        public static void IncFsaCoalescedOut(long n = 1)   => Interlocked.Add(ref _fsaCoalescedOut, n);
        public static void IncFsaEnriched(long n = 1)       => Interlocked.Add(ref _fsaEnriched, n);
        public static void SetFswQueueDepth(int n)          => _fswQueueDepth = n;
        public static void SetSecQueueDepth(int n)          => _secQueueDepth = n;

        // Bounded ring of recent activity entries.
        public static void AddFsaActivity(string action, string path, string enrichment, bool isDir)
        {
            // Entry format: ISO 8601 UTC timestamp, action, DIR or FILE, path and enrichment,
            // separated by " | ".
            string entry = $"{DateTime.UtcNow:O} | {action} | {(isDir ? "DIR" : "FILE")} | {path} | {enrichment}";
            _fsaActivity.Enqueue(entry);
            // Drops the oldest entries until at most 200 remain; for example, the 201st enqueue
            // triggers one dequeue. Under concurrent adds the count can briefly exceed the cap,
            // and a failed TryDequeue ends the loop.
            while (_fsaActivity.Count > ActivityCapacity && _fsaActivity.TryDequeue(out _)) { }
        }

        /// <summary>
        /// RecentActivity is a copied array, oldest first, so callers can keep it while new
        /// activity arrives.
        /// </summary>
        public static FsaMetricsSnapshot FsaSnapshot() => new()
        {
            FsaRaw          = Interlocked.Read(ref _fsaRaw),
            FsaExcluded     = Interlocked.Read(ref _fsaExcluded),
            FsaCoalescedOut = Interlocked.Read(ref _fsaCoalescedOut),
            FsaEnriched     = Interlocked.Read(ref _fsaEnriched),
            FswQueueDepth   = _fswQueueDepth,
            SecQueueDepth   = _secQueueDepth,
            RecentActivity  = _fsaActivity.ToArray()
        };
    }

    public sealed class FsaMetricsSnapshot
    {
        public long   FsaRaw          { get; set; }
        public long   FsaExcluded     { get; set; }
        public long   FsaCoalescedOut { get; set; }
        public long   FsaEnriched     { get; set; }
        public int    FswQueueDepth   { get; set; }
        public int    SecQueueDepth   { get; set; }
        public string[] RecentActivity { get; set; } = Array.Empty<string>();
    }
}
