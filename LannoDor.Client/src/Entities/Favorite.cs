/*
 * A named favorite of a project, with an owner, a permission and the users it is shared with.
 * Those users are kept as one comma-separated string column. FavoriteFull copies every field of
 * it.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities
{
    public class Favorite : IKeyEntity, IProjectRelatedEntity, ISynchronizableEntity
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        public string Name { get; set; }

        public Guid OwnerId { get; set; }

        public FavoritePermission Permission { get; set; }

        /// <summary>
        /// The users a favorite shared with people is shared with, as comma-separated ids.
        /// </summary>
        public string UserIds { get; set; }

        public DateTimeOffset ModifiedOn { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// FavoriteFull reads this flag as created offline and not yet sent.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// UserIds as ids.
        /// </summary>
        [Ignore]
        public List<Guid> Users => string.IsNullOrEmpty(UserIds)
            ? new List<Guid>()
            : UserIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

        /// <summary>
        /// Null gives an empty string, which Users reads as an empty list. Two ids give "a,b".
        /// Duplicates are kept as they are.
        /// </summary>
        public void ReplaceUsers(IEnumerable<Guid> users)
        {
            UserIds = string.Join(",", users ?? Enumerable.Empty<Guid>());
        }
    }
}
