/*
 * Registration reply carrying the assigned client id, API key, group and server instance.
 */
namespace EventLogAgent.Shared
{
    public class ClientRegistrationResponse
    {
        public Guid ClientId { get; set; }
        public string ApiKey { get; set; } = string.Empty;

        public Guid GroupId { get; set; }
        public Guid ServerInstanceId { get; set; }
    }
}
