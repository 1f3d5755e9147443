/*
 * Caches a client Account in a local SQLite table and converts it back, flattening the account's
 * optional trial data into three columns on the same row. The constructor copies fields from an
 * Account and the trial block only when one is present. ToAccount rebuilds the Account, so a round
 * trip keeps every copied field. ServerId is kept in memory only.
 */
using System;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class CachedAccount
    {
        /// <summary>
        /// Email is the primary key, so each email address holds at most one cached row.
        /// </summary>
        [PrimaryKey]
        public string Email { get; set; }

        public Guid Id { get; set; }
    
        public string FirstName { get; set; }

        public string LastName { get; set; }
    
        public bool EmailConfirmed { get; set; }

        public string PreferredLanguage { get; set; }

        public bool DocumentNavigationVisible { get; set; }

        public bool DocumentWPFNavigationVisible { get; set; }

        public bool NewMarkupsArePublic { get; set; }

        public bool NewLayersArePublic { get; set; }

        public Guid TimezoneId { get; set; }

        public string StorageUrl { get; set; }

        public string OrganizationName { get; set; }

        public bool IsActive { get; set; }

        public DateTimeOffset? TrialExpiration { get; set; }

        /// <summary>
        /// Excluded from the table and from both Newtonsoft and System.Text.Json output, so a value
        /// set here is lost once the object is stored or serialized.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Guid? ServerId { get; set; }

        public CachedAccount()
        {
        }

        /// <summary>
        /// Copies every scalar field one to one; account must not be null, since its members are
        /// read directly.
        /// </summary>
        public CachedAccount(Account account)
        {
            this.Email = account.Email;
            this.Id = account.Id;
            this.FirstName = account.FirstName;
            this.LastName = account.LastName;
            this.EmailConfirmed = account.EmailConfirmed;
            this.PreferredLanguage = account.PreferredLanguage;
            this.DocumentNavigationVisible = account.DocumentNavigationVisible;
            this.DocumentWPFNavigationVisible = account.DocumentWPFNavigationVisible;
            this.NewMarkupsArePublic = account.NewMarkupsArePublic;
            this.NewLayersArePublic = account.NewLayersArePublic;
            this.TimezoneId = account.TimezoneId;
            this.StorageUrl = account.StorageUrl;

            // Storing trial information if it exists
            if (account.Trial != null)
            {
                // When account.Trial is null these three stay at their defaults (null, false,
                // null).
                this.OrganizationName = account.Trial.OrganizationName;
                this.IsActive = account.Trial.IsActive;
                this.TrialExpiration = account.Trial.TrialExpiration;
            }
        }

        public Account ToAccount()
        {
            // A TrialInformation is always created, so an account cached without a trial comes
            // back with a Trial object holding default values instead of null.
            return new Account
            {
                Email = Email,
                Id = Id,
                FirstName = FirstName,
                LastName = LastName,
                EmailConfirmed = EmailConfirmed,
                PreferredLanguage = PreferredLanguage,
                DocumentNavigationVisible = DocumentNavigationVisible,
                DocumentWPFNavigationVisible = DocumentWPFNavigationVisible,
                NewMarkupsArePublic = NewMarkupsArePublic,
                NewLayersArePublic = NewLayersArePublic,
                TimezoneId = TimezoneId,
                StorageUrl = StorageUrl,
                Trial = new TrialInformation
                {
                    OrganizationName = OrganizationName,
                    IsActive = IsActive,
                    TrialExpiration = TrialExpiration
                },
            };
        }
    }
}
