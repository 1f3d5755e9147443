/*
 * One client app registered on a sign-in server, stored in its own table and indexed by
 * AuthorizationServerId for lookups per server.
 */
using SQLite;

namespace LannoDor.Client.Entities
{
    public class AuthorizationServerApp
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid AuthorizationServerId { get; set; }

        public string ClientId { get; set; }

        public bool SupportsLogout { get; set; }

        public bool RequireAccessTokenHash { get; set; }
    }
}
