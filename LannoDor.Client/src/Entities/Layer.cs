using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A layer of annotations on one page of a document. The layers made together on every page
    /// of a document (or of the documents of a folder layer) share ConnectedWithLayerId.
    /// </summary>
    public class Layer : IKeyEntity, IActiveEntity, IProjectRelatedEntity, IDocumentRelatedEntity, ISynchronizableEntity
    {
        private List<SharedLayerUserPermission> _users;
        private string _userIds;

        [PrimaryKey]
        public Guid Id { get; set; }

        [Indexed]
        public Guid ProjectId { get; set; }

        [Indexed]
        public Guid DocumentId { get; set; }

        public int Page { get; set; } = 1;

        public string Name { get; set; }

        public Guid OwnerId { get; set; }

        public LayerPermission Permission { get; set; }

        public bool IsPrivateDefault { get; set; }

        public bool IsPublicDefault { get; set; }

        public Guid ConnectedWithLayerId { get; set; }

        public Guid? ConnectedWithFolderLayerId { get; set; }

        public bool IsActive { get; set; } = true;

        public bool IsDirty { get; set; }

        /// <summary>
        /// The users the layer is shared with and their permissions, as JSON; Users is the same list
        /// as objects.
        /// </summary>
        public string UserIds
        {
            get => _users != null ? JsonConvert.SerializeObject(_users) : _userIds;
            set
            {
                _userIds = value;
                _users = null;
            }
        }

        [Ignore, JsonIgnore]
        public List<SharedLayerUserPermission> Users
        {
            get
            {
                if (_users == null)
                {
                    _users = string.IsNullOrEmpty(_userIds)
                        ? new List<SharedLayerUserPermission>()
                        : JsonConvert.DeserializeObject<List<SharedLayerUserPermission>>(_userIds);
                }
                return _users;
            }
        }
    }
}
