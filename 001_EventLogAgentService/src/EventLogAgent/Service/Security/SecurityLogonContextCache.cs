using System;
using System.Collections.Concurrent;
using EventLogAgent.Service.EventLogAgent.Service.Models;

namespace EventLogAgent.Service.EventLogAgent.Service.Security
{
    /// <summary>
    /// Remembers recent logon sessions by logon ID, with a sliding expiry and a rough size cap.
    /// </summary>
    internal sealed class SecurityLogonContextCache
    {
        private readonly ConcurrentDictionary<string, LogonSessionContext> _sessions = new();

        /// <summary>
        /// Holds keys in insertion order, one entry per AddOrUpdate, so a key can appear several
        /// times and eviction is by first insertion, not by last use. Trim drops repeated and
        /// removed keys once the queue grows past twice the cap.
        /// </summary>
        private readonly ConcurrentQueue<string> _lru = new();

        private readonly int _maxSize;

        private readonly TimeSpan _ttl;

        public SecurityLogonContextCache(
            int maxSize = 5000,
            TimeSpan? ttl = null)
        {
            _maxSize = maxSize;
            // Sessions unseen for more than eight hours count as expired unless another span is
            // given.
            _ttl = ttl ?? TimeSpan.FromHours(8);
        }

        public void AddOrUpdate(
            string logonId,
            string ipAddress,
            string workstation)
        {
            if (string.IsNullOrWhiteSpace(logonId))
                return;

            var ctx = new LogonSessionContext
            {
                LogonId = logonId,
                IpAddress = ipAddress,
                WorkstationName = workstation,
                LastSeenUtc = DateTime.UtcNow
            };

            // A repeat logon ID replaces the earlier context and restarts its age.
            _sessions[logonId] = ctx;
            _lru.Enqueue(logonId);

            // Trim is run on every add, so the dictionary only exceeds the cap until this call
            // returns.
            Trim();
        }

        public bool TryGet(
            string logonId,
            out LogonSessionContext context)
        {
            if (_sessions.TryGetValue(logonId, out context)!)
            {
                // A hit slides the expiry forward; an expired entry is dropped on read rather than
                // by a timer.
                if (DateTime.UtcNow - context.LastSeenUtc <= _ttl)
                {
                    context.LastSeenUtc = DateTime.UtcNow;
                    return true;
                }

                _sessions.TryRemove(logonId, out _);
            }

            context = null!;
            return false;
        }

        public void Remove(string logonId)
        {
            if (string.IsNullOrWhiteSpace(logonId))
                return;

            _sessions.TryRemove(logonId, out _);
        }

        private void Trim()
        {
            // Stops when the queue is empty, because queued keys may already be removed or
            // replaced and dequeuing them frees nothing.
            while (_sessions.Count > _maxSize &&
                   _lru.TryDequeue(out var key))
            {
                _sessions.TryRemove(key, out _);
            }

            if (_lru.Count > _maxSize * 2)
            {
                // The first entry of each live key keeps its place, so eviction order is unchanged.
                var live = _lru.Where(_sessions.ContainsKey).Distinct().ToList();
                _lru.Clear();
                foreach (var key in live)
                    _lru.Enqueue(key);
            }
        }
    }
}
