/*
 * Records a timed session on a document, project or organization, holding its start, optional end,
 * duration and a dirty flag. CloneAsNewEntity copies a session under a fresh key so it can be
 * stored as a separate row.
 */
using System;
using LannoDor.Client.Entities.Stats;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class UserSession 
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public Guid ElementId { get; set; } // The Document/Project/Organization id

        public Guid ProjectId { get; set; }

        public Guid OrganizationId { get; set; }

        public ElementType ElementType { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset? EndTime { get; set; }

        public DateTimeOffset UpdatedOn { get; set; }

        public int Duration { get; set; }

        public bool IsDirty { get; set; }

        public UserSession CloneAsNewEntity()
        {
            // MemberwiseClone makes a shallow copy, so every field, including IsDirty and the
            // timestamps, carries over unchanged.
            UserSession session = MemberwiseClone() as UserSession;
            // A new key is needed, or inserting the copy would collide with the original row's
            // primary key.
            session.Id = Guid.NewGuid();
            return session;
        }
    }
}
