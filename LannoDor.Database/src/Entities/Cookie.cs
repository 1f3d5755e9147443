/*
 * Stores a named cookie for an email and URL, where only the encrypted form of the header is
 * written to the table. Callers call EncryptFields before saving and DecryptFields after loading,
 * passing the same IFieldEncryptionService.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class Cookie : IEncryptedEntity
    {
        [PrimaryKey]
        public string Name { get; set; }

        public string Email { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Plain header kept in memory only; the table holds EncryptedCookieHeader instead.
        /// </summary>
        [Ignore]
        public string CookieHeader { get; set; }

        public string EncryptedCookieHeader { get; set; }

        public void EncryptFields(IFieldEncryptionService encryptionService)
        {
            // A null or empty header leaves EncryptedCookieHeader as it was rather than clearing
            // it.
            if (!string.IsNullOrEmpty(CookieHeader))
            {
                EncryptedCookieHeader = encryptionService.Encrypt(CookieHeader);
            }
        }

        public void DecryptFields(IFieldEncryptionService encryptionService)
        {
            if (!string.IsNullOrEmpty(EncryptedCookieHeader))
            {
                CookieHeader = encryptionService.Decrypt(EncryptedCookieHeader);
            }
        }
    }
}
