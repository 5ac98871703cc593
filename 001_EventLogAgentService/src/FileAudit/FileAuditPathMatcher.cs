using System;
using System.Collections.Generic;
using System.Linq;
using EventLogAgent.Shared.FileAudit;

namespace EventLogAgent.Service.FileAudit
{
    /// <summary>
    /// Decides whether a file path lies under any path named by the audit rules.
    /// </summary>
    public sealed class FileAuditPathMatcher
    {
        private readonly List<string> _paths;

        public FileAuditPathMatcher(
            IEnumerable<FileAuditRule> rules)
        {
            // Trailing separators are stripped so that "C:\Data\" and "C:\Data" count as one
            // entry.
            _paths = rules
                .SelectMany(r => r.Paths)
                .Select(Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public bool Matches(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            var normalized = Normalize(filePath);

            foreach (var path in _paths)
            {
                // The path itself or anything below it, so "C:\Data" does not match
                // "C:\Database\x.txt". The comparison ignores case.
                if (normalized.StartsWith(
                        path,
                        StringComparison.OrdinalIgnoreCase)
                    && (normalized.Length == path.Length || normalized[path.Length] is '\\' or '/'))
                {
                    return true;
                }
            }

            return false;
        }

        private static string Normalize(string path)
            => path.TrimEnd('\\', '/');
    }
}
