namespace EventLogAgent.Shared
{
    /// <summary>
    /// One file-audit rule of the "fileAudit" payload; Operations holds FileOperation names.
    /// </summary>
    public class FileAuditRuleConfig
    {
        public string Name { get; set; } = string.Empty;

        public string Path { get; set; } = string.Empty;

        public bool Recursive { get; set; }

        public List<string> Operations { get; set; } = new();

        public List<string> IncludePatterns { get; set; } = new();

        public List<string> ExcludePatterns { get; set; } = new();
    }
}
