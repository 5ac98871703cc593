/*
 * Registration payload whose defaults, set when an instance is constructed, are the local machine
 * name and the first IPv4 address resolved for the host name, or "Unknown".
 */
using System.Net.Sockets;

namespace EventLogAgent.Shared
{
    public class ApiRegisterRequest
    {
        public string MachineName { get; set; } = Environment.MachineName;
        public string IP { get; set; } = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                                .AddressList
                                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "Unknown";
        public string GroupName { get; set; }
        public string Version { get; set; }
    }
}
