using Newtonsoft.Json;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The signed-in user as the account service returns it.
    /// </summary>
    public class Account
    {
        public Guid Id { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public bool EmailConfirmed { get; set; }

        public string PreferredLanguage { get; set; }

        public bool DocumentNavigationVisible { get; set; }

        public bool DocumentWPFNavigationVisible { get; set; }

        public bool NewMarkupsArePublic { get; set; }

        public bool NewLayersArePublic { get; set; }

        public bool AreMarkupsShared { get; set; }

        public Guid TimezoneId { get; set; }

        public string StorageUrl { get; set; }

        public TrialInformation Trial { get; set; }

        /// <summary>
        /// The authorization server the account signed in through; set by the client, not sent by
        /// the server.
        /// </summary>
        [JsonIgnore]
        public Guid? ServerId { get; set; }

        [JsonIgnore]
        public string FullName => FirstName + " " + LastName;

        [JsonIgnore]
        public Uri StorageUri => string.IsNullOrEmpty(StorageUrl) ? null : new Uri(StorageUrl);

        /// <summary>
        /// Identifies the account on its authorization server: the account id when no server is
        /// set, otherwise the account id combined with the server id, so that the same user on
        /// two servers gets two identities (and two local databases).
        /// </summary>
        [JsonIgnore]
        public Guid UserServerId
        {
            get
            {
                if (ServerId is not { } serverId || serverId == Guid.Empty)
                    return Id;

                var bytes = Id.ToByteArray();
                var server = serverId.ToByteArray();
                for (var i = 0; i < bytes.Length; i++)
                    bytes[i] ^= server[i];
                return new Guid(bytes);
            }
        }

        public bool IsSameServerAccount(Account other) => other != null && other.UserServerId == UserServerId;
    }

    public class TrialInformation
    {
        public string OrganizationName { get; set; }

        public bool IsActive { get; set; }

        public DateTimeOffset? TrialExpiration { get; set; }
    }
}
