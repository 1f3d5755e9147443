/*
 * Stores a user's membership in a project, with the email encrypted in the table. Like Cookie,
 * EncryptFields must run before saving and DecryptFields after loading, so that Email and
 * EncryptedEmail stay in step.
 */
using System;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class User : IKeyEntity, IProjectRelatedEntity, IEncryptedEntity
    {
        /// <summary>
        /// Id is this row's own key and is separate from UserId, so one UserId can appear in
        /// several rows, for example once per project.
        /// </summary>
        [PrimaryKey]
        public Guid Id { get; set; }

        public Guid UserId { get; set; }

        public Guid ProjectId { get; set; }

        public Guid UserProjectRelationId { get; set; }

        /// <summary>
        /// Not stored; only EncryptedEmail reaches the table.
        /// </summary>
        [Ignore]
        public string Email { get; set; }

        public string EncryptedEmail { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public ProjectRole ProjectRole { get; set; }

        /// <summary>
        /// Joins the two names with a space, e.g. "Ann" and "Lee" give "Ann Lee"; a null LastName
        /// gives "Ann " with a trailing space. FormerUser overrides it.
        /// </summary>
        public virtual string FullName => FirstName + " " + LastName;

        public bool IsActive { get; set; }

        public void EncryptFields(IFieldEncryptionService encryptionService)
        {
            // A null or empty Email leaves any earlier EncryptedEmail in place.
            if (!string.IsNullOrEmpty(Email))
            {
                EncryptedEmail = encryptionService.Encrypt(Email);
            }
        }

        public void DecryptFields(IFieldEncryptionService encryptionService)
        {
            if (!string.IsNullOrEmpty(EncryptedEmail))
            {
                Email = encryptionService.Decrypt(EncryptedEmail);
            }
        }
    }
}
