/*
 * Defines the shared database file that is not tied to an account, listing the entity types whose
 * tables it holds and the ordered schema migrations for it. The base class runs the migrations
 * whose position is at or beyond the stored user_version, then creates or extends the tables for
 * the listed entities. Most migrations alter or rebuild the CachedAccount table. The last one
 * moves plaintext cookie headers into an encrypted column, using an encryption service resolved
 * from the MvvmCross container.
 */
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Database.Entities;
using LannoDor.Database.Extensions;
using LannoDor.Database.Repositories;
using System;
using System.Threading.Tasks;

namespace LannoDor.Database
{
    internal class CommonDatabaseConnection : DatabaseConnection
    {
        public CommonDatabaseConnection(ISqliteConnectionFactoryBase factory) : base(factory, "lannodor.dat") { }

        /// <summary>
        /// The array index is the schema version. A database at user_version 2 runs only the last
        /// three entries and is then stamped 5. New migrations must be appended, because inserting
        /// or reordering entries would skip steps on existing installs or repeat old ones.
        /// </summary>
        protected override Func<Task>[] Migrations => new Func<Task>[]
        {
            this.RemoveOfflineFolderStructureUpdatedFromCachedAccount,
            this.AddStorageUrlToCachedAccount,
            this.RemoveDefaultLayerIsPublicFromCachedAccount,
            this.AddTrialInfoToCachedAccount,
            this.MigrateCookieToEncryptedStorage
        };

        /// <summary>
        /// Passed to CreateTablesAsync after the migrations, so each type here gets a table and
        /// columns missing from an existing table are added.
        /// </summary>
        protected override Type[] Entities => new Type[]
        {
            typeof(CachedAccount),
            typeof(Cookie),
            typeof(PasswordHash),
            typeof(PhotoUpload),
            typeof(Setting),
            typeof(Timezone),
            typeof(AuthorizationServer),
            typeof(AuthorizationServerApp),
            typeof(AttachmentUpload)
        };

        private async Task RemoveOfflineFolderStructureUpdatedFromCachedAccount()
        {
            // Every column not named in the copy below is lost with the dropped table, along with
            // its data.
            if (await Connection.ColumnExists("CachedAccount", "OfflineFolderStructureUpdated"))
            {
                // The copy keeps only the listed columns. It is declared with the primary key on
                // Email, because CreateTables afterwards only adds missing columns to an existing
                // table and would not restore a lost key.
                await this.ExecuteAsync(new[]{
                    "CREATE TABLE CachedAccount_bak (Email varchar primary key not null, Id varchar(36), FirstName varchar, LastName varchar, EmailConfirmed integer, PreferredLanguage varchar, DocumentNavigationVisible integer, DocumentWPFNavigationVisible integer, DefaultLayerIsPublic integer, TimezoneId varchar(36))",
                    "INSERT INTO CachedAccount_bak SELECT Email, Id, FirstName, LastName, EmailConfirmed, PreferredLanguage, DocumentNavigationVisible, DocumentWPFNavigationVisible, DefaultLayerIsPublic, TimezoneId FROM CachedAccount",
                    "DROP TABLE CachedAccount",
                    "ALTER TABLE CachedAccount_bak RENAME TO CachedAccount"
                });
            }
        }

        private async Task AddStorageUrlToCachedAccount()
        {
            // If CachedAccount is absent, the ALTER fails with a "no such table:" error, which
            // ApplyMigrations logs and treats as applied.
            if (!await Connection.ColumnExists("CachedAccount", "StorageUrl"))
            {
                await ExecuteAsync("ALTER TABLE CachedAccount ADD COLUMN StorageUrl varchar");
            }
            // This runs whether or not the column was just added, so every existing row gets the
            // same storage URL and loses any value it already had.
            await ExecuteAsync("UPDATE CachedAccount SET StorageUrl = ?", "https://storage.example");
        }


        // Replaces DefaultLayerIsPublic with NewMarkupsArePublic and NewLayersArePublic
        private async Task RemoveDefaultLayerIsPublicFromCachedAccount()
        {
            if (await Connection.ColumnExists("CachedAccount", "DefaultLayerIsPublic"))
            {
                // Both new columns start from the old DefaultLayerIsPublic value, with the second
                // copied from the first, and the table is then rebuilt without
                // DefaultLayerIsPublic. The copy names StorageUrl, so it depends on the previous
                // migration having added that column.
                await this.ExecuteAsync(new[]{
                    "ALTER TABLE CachedAccount ADD COLUMN NewMarkupsArePublic integer",
                    "ALTER TABLE CachedAccount ADD COLUMN NewLayersArePublic integer",
                    "UPDATE CachedAccount SET NewMarkupsArePublic = DefaultLayerIsPublic",
                    "UPDATE CachedAccount SET NewLayersArePublic = NewMarkupsArePublic",
                    "CREATE TABLE CachedAccount_bak (Email varchar primary key not null, Id varchar(36), FirstName varchar, LastName varchar, EmailConfirmed integer, PreferredLanguage varchar, DocumentNavigationVisible integer, DocumentWPFNavigationVisible integer, NewMarkupsArePublic integer, NewLayersArePublic integer, TimezoneId varchar(36), StorageUrl varchar)",
                    "INSERT INTO CachedAccount_bak SELECT Email, Id, FirstName, LastName, EmailConfirmed, PreferredLanguage, DocumentNavigationVisible, DocumentWPFNavigationVisible, NewMarkupsArePublic, NewLayersArePublic, TimezoneId, StorageUrl FROM CachedAccount",
                    "DROP TABLE CachedAccount",
                    "ALTER TABLE CachedAccount_bak RENAME TO CachedAccount"
                });
            }
        }

        // Add trial information to CachedAccount
        private async Task AddTrialInfoToCachedAccount()
        {
            var cachedAccountTable = "CachedAccount";
            // This checks for the table first, so a database without CachedAccount skips the
            // migration without raising an error.
            if (await Connection.TableExistsAsync(cachedAccountTable))
            {
                // Each column is checked separately, so a run that stopped partway adds only the
                // missing columns instead of failing on a duplicate.
                if (!await Connection.ColumnExists(cachedAccountTable, "OrganizationName"))
                {
                    await ExecuteAsync("ALTER TABLE CachedAccount ADD COLUMN OrganizationName varchar");
                }
                if (!await Connection.ColumnExists(cachedAccountTable, "IsActive"))
                {
                    await ExecuteAsync("ALTER TABLE CachedAccount ADD COLUMN IsActive integer");
                }
                if (!await Connection.ColumnExists(cachedAccountTable, "TrialExpiration"))
                {
                    await ExecuteAsync("ALTER TABLE CachedAccount ADD COLUMN TrialExpiration bigint");
                }
            }
        }

        // Migrate cookies to encrypted storage
        private async Task MigrateCookieToEncryptedStorage()
        {
            var cookieTable = "Cookie";
            // If table doesn't exist, skip the migration (fresh install will create tables with new schema)
            if (!await Connection.TableExistsAsync(cookieTable))
            {
                return;
            }

            // Add EncryptedCookieHeader column if it doesn't exist
            if (!await Connection.ColumnExists(cookieTable, "EncryptedCookieHeader"))
            {
                await ExecuteAsync("ALTER TABLE Cookie ADD COLUMN EncryptedCookieHeader varchar");
            }

            // Read existing plaintext cookies and encrypt them
            var cookies = await Connection.QueryAsync<Entities.Legacy.Cookie>("SELECT * FROM Cookie WHERE CookieHeader IS NOT NULL AND CookieHeader != '' AND (EncryptedCookieHeader IS NULL OR EncryptedCookieHeader = '')");
            // The query selects only rows that have plaintext and no encrypted value, so a
            // repeated run touches only rows not yet converted.
            if (cookies.Count > 0)
            {
                // The service is resolved only when there are rows to convert, so an empty or
                // already converted table never needs it registered.
                var encryptionService = Mvx.IoCProvider.Resolve<IFieldEncryptionService>();
                foreach (var cookie in cookies)
                {
                    var encryptedCookieHeader = encryptionService.Encrypt(cookie.CookieHeader);
                    // The ciphertext is written and CookieHeader cleared in one statement, so a
                    // row is not left holding both. Rows are matched by Name.
                    await Connection.ExecuteAsync("UPDATE Cookie SET EncryptedCookieHeader = ?, CookieHeader = NULL WHERE Name = ?", encryptedCookieHeader, cookie.Name);
                }
            }
        }
    }
}
