/*
 * Fans file-access security events out to per-rule processors. The constructor builds one
 * FileAuditRuleProcessor per rule, and all of them share the publish callback and one cancellation
 * source. ProcessSecurityEvent reads each event's ObjectName and queues the event on every
 * processor that accepts that path. Dispose cancels the shared token, then disposes and drops the
 * processors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using EventLogAgent.Shared;
using EventLogAgent.Shared.FileAudit;
using Microsoft.Extensions.Logging;
using Serilog;


namespace EventLogAgent.Service.FileAudit
{
    public sealed class HybridFileAuditService : IDisposable
    {
        private readonly ILogger<Worker> _logger;
        private readonly List<FileAuditRuleProcessor> _processors = new();
        private readonly List<FileAuditRule> _rules;
        private readonly Action<FileAuditEvent> _publishEvent;
        private readonly CancellationTokenSource _cts = new();
        //debug:
        private long secEventSquence=1;
        public HybridFileAuditService( List<FileAuditRule> rules, ILogger<Worker>? logger, Action<FileAuditEvent> publishEvent)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _publishEvent = publishEvent ?? throw new ArgumentNullException(nameof(publishEvent));
            _rules = rules ?? throw new ArgumentNullException(nameof(rules));

            foreach (var rule in rules)
            {
                // Every processor gets a token from the same _cts, so one Cancel call reaches all
                // of them.
                var processor = new FileAuditRuleProcessor(rule, logger, publishEvent, _cts.Token);
                _processors.Add(processor);
            }
            _logger.LogInformation("HybridFileAuditService initialized with {Count} rules", _processors.Count);
        }

        public void ProcessSecurityEvent(TELLENOREventLogEntry entry)
        {
            // An event with no ObjectName, or a blank one, is dropped before any processor sees
            // it.
            var path = entry.EventData.GetValueOrDefault("ObjectName");
            if (string.IsNullOrWhiteSpace(path))
                return;

            // A path can match several rules, and then the same entry is queued on each matching
            // processor.
            foreach (var proc in _processors)
            {
                if (proc.IsPathCandidate(path))
                {
                    // The counter advances on every enqueue, whatever the log level, because the
                    // message string is built before LogDebug runs.
                    _logger.LogDebug($"Adding to SecQ Queue Path:{path} ID:{entry.EventId} Sequence: {secEventSquence++}");
                    proc.EnqueueSecurityEvent(entry, path);
                }
            }
        }

        public List<FileAuditRule> GetCurrentRules()
        {
            // Return the current list of rules. Thread-safe by returning a new list.
            return _rules.ToList();
        }

        public void Dispose()
        {
            // Cancelling first lets processors see cancellation before they are disposed, and _cts
            // is disposed last because they hold its token.
            _cts.Cancel();

            foreach (var p in _processors)
                p.Dispose();

            _processors.Clear();
            _cts.Dispose();
        }
    }
}
