using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A sign-in server of an organization (OIDC or cookie based), with the apps registered on it.
    /// </summary>
    public class AuthorizationServer
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Authority { get; set; }

        public string Scopes { get; set; }

        /// <summary>
        /// Days a sign-in stays valid; 0 for no limit.
        /// </summary>
        public int SessionTimeout { get; set; }

        public bool UsesCookies { get; set; }

        public ResourceScheme ResourceScheme { get; set; }

        /// <summary>
        /// Stored in their own table (AuthorizationServerApp), keyed by AuthorizationServerId.
        /// </summary>
        [Ignore]
        public AuthorizationServerApp[] Apps { get; set; }
    }

    public enum ResourceScheme
    {
        None,
        Basic,
        ClientId,
    }
}
