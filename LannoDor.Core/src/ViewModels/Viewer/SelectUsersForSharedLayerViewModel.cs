/*
 * Builds the list of project users a layer can be shared with, each row holding a read or write
 * permission, and sends bulk changes to the annotation service. Init must run before Initialize,
 * because Initialize reads the project, layer, owner and document ids that Init stores. Initialize
 * loads the project users and builds rows in one of two ways: smart-path layers take their
 * permissions from the smart-path service, other layers from the layer's user list in the
 * annotation service. Row selection changes are merged to refresh the select-all captions, and a
 * document change closes the view.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Database.Entities;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class SelectUsersForSharedLayerViewModel : BaseViewModel
    {
        private Guid _layerId;
        private Guid _projectId;
        private Guid _ownerId;
        private Guid? _documentId;
        private bool _isSmartPathLayer;
        private User[]? _usersInProject;
        private bool _hasSharePermission;
        private MvxSubscriptionToken? _token;

        private readonly ProjectService _projectService;
        private readonly IAnnotationService _annotationService;
        private readonly ISmartPathService _smartPathService;

        /// <summary>
        /// Enumerable.All returns true on an empty list, so with no rows the caption reads
        /// "unselect all" and the toggle takes the remove path.
        /// </summary>
        private bool IsAllUsersSelectedRead => Users.All(u => u.IsSelectedRead);
        private bool IsAllUsersSelectedWrite => Users.All(u => u.IsSelectedWrite);

        /// <summary>
        /// False for smart-path layers, exposing to bindings that only read sharing applies there.
        /// </summary>
        public bool SupportsWrite => !_isSmartPathLayer;

        public SelectUsersForSharedLayerViewModel(
            ProjectService projectService,
            IAnnotationService annotationService,
            ISmartPathService smartPathService)
        {
            _projectService = projectService;
            _annotationService = annotationService;
            _smartPathService = smartPathService;
        }

        /// <summary>
        /// Stores only the ids and layer kind; nothing is loaded until Initialize runs.
        /// </summary>
        public void Init(LayerParams layer)
        {
            _layerId = layer.Id;
            _projectId = layer.ProjectId;
            _ownerId = layer.OwnerId;
            _documentId = layer.DocumentId;
            _isSmartPathLayer = layer.IsSmartPathLayer;

        }
        public bool HasSharePermission
        {
            get => _hasSharePermission;
            set => SetProperty(ref _hasSharePermission, value);
        }

        /// <summary>
        /// Reuses the context string of ManageLayersViewModel.
        /// </summary>
        public override string Context { get => ManageLayersViewModel.StaticContext; }
        private ObservableList<SelectUserForSharedLayerViewModel> _users = new ObservableList<SelectUserForSharedLayerViewModel>();
        public ObservableList<SelectUserForSharedLayerViewModel> Users
        {
            get => _users;
            set => SetProperty(ref _users, value);
        }

        public string SelectAllTextRead => IsAllUsersSelectedRead ? Localize("multiselection_unselect_all") : Localize("multiselection_select_all");
        public string SelectAllTextWrite => IsAllUsersSelectedWrite ? Localize("multiselection_unselect_all") : Localize("multiselection_select_all");

        public ICommand SelectAllReadCommand { get; private set; } = null!;
        public ICommand SelectAllWriteCommand { get; private set; } = null!;

        protected override void InitCommands()
        {
            base.InitCommands();

            SelectAllReadCommand = CommandFactory.CreateCommand(ToggleSelectAllRead);
            SelectAllWriteCommand = CommandFactory.CreateCommand(ToggleSelectAllWrite);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // If no array comes back, the method returns early, leaving Users empty and setting up
            // no subscriptions or messenger handler.
            _usersInProject = await _projectService.GetUsers(_projectId, false, false, false).ToArrayAsync();
            if (_usersInProject == null)
            {
                return;
            }

            // Check if user with this role can share his layers
            HasSharePermission = UserHasEditPermission(_isSmartPathLayer);

            SelectUserForSharedLayerViewModel[] viewModels;

            if (_isSmartPathLayer)
            {
                // The result may be null; the lookup below guards it with a null-conditional call.
                var permissions = await _smartPathService.GetTakeoffSnapshotPermissionsForSnapshot(_projectId, _layerId);
                var loggedInUser = _usersInProject.FirstOrDefault(u => u.UserId == AccountService.Account!.Id);
                // False when the logged-in account is not among the project users.
                var canLoggedInUserEditPermission = loggedInUser?.ProjectRole.CanEditSmartPathSnapshots() ?? false;

                // Unlike the regular-layer branch, this keeps the layer owner and the logged-in
                // user, filtering only by the role's read right on snapshots.
                viewModels = _usersInProject
                    .Where(u => u.ProjectRole.CanReadSmartPathSnapshots())
                    .OrderBy(x => x.FullName)
                    .Select(x =>
                    {
                        var isSelf = x.UserId == AccountService.Account!.Id;
                        var isOwner = x.ProjectRole == ProjectRole.Owner;
                        var isEditAdmin = x.ProjectRole.IsTakeoffAdmin();


                        var permission = permissions?.FirstOrDefault(u => u.UserId == x.UserId);
                        // With no stored entry, takeoff admins map to Read and everyone else to
                        // Write; a stored VIEW maps to Read; any other stored value maps to Write.
                        // Example: a non-admin with no entry starts as Write.
                        var mappedPermission = permission switch
                        {
                            null when isEditAdmin => SharedLayerPermission.Read,
                            { Permission: Client.Entities.SmartPath.Permission.VIEW } => SharedLayerPermission.Read,
                            _ => SharedLayerPermission.Write
                        };

                        var hasExistingReadPermission = permission is { Permission: Client.Entities.SmartPath.Permission.VIEW };
                        // A row is editable if it is the logged-in owner's own row, if the
                        // logged-in user may edit snapshots and the row user is a takeoff admin,
                        // or if the row already holds a VIEW entry.
                        var editEnabled = (isOwner && isSelf) ||
                                          (canLoggedInUserEditPermission && isEditAdmin) ||
                                          hasExistingReadPermission;

                        return new SelectUserForSharedLayerViewModel(
                            _projectId,
                            _layerId,
                            x,
                            _documentId,
                            true)
                        {
                            Permission = mappedPermission,
                            EditPermissionEnabled = editEnabled
                        };
                    })
                    .ToArray();
            }
            else
            {
                // Null when the layer is not in AllLayers, in which case every row starts at None.
                var users = _annotationService.AllLayers.FirstOrDefault(l => l.Id == _layerId)?.Layer.Users;
                viewModels = _usersInProject
                    .Where(u => u.UserId != _ownerId && 
                                u.ProjectRole.CanBeSharedALayer())
                    .OrderBy(x => x.FullName)
                    .Select(x =>
                    {
                        var userPermission = users?.FirstOrDefault(u => u.UserId == x.UserId);

                        return new SelectUserForSharedLayerViewModel(
                            _projectId,
                            _layerId,
                            x,
                            _documentId,
                            false)
                        {
                            Permission = userPermission?.Permission ?? SharedLayerPermission.None,
                            EditPermissionEnabled = true
                        };
                    })
                    .ToArray();
            }

            // Merging the per-row streams lets a change on any single row refresh the shared
            // caption; the subscription is made before the rows are added to Users.
            var isSelectedReadChanged = Observable.Merge(viewModels.Select(vm => vm.ObserveIsSelectedReadChanged()));
            SubscribeWithPersistence(isSelectedReadChanged, _ => RaisePropertyChanged(nameof(SelectAllTextRead)));

            var isSelectedWriteChanged = Observable.Merge(viewModels.Select(vm => vm.ObserveIsSelectedWriteChanged()));
            SubscribeWithPersistence(isSelectedWriteChanged, _ => RaisePropertyChanged(nameof(SelectAllTextWrite)));

            Users.AddRange(viewModels);

            // Raised explicitly so the captions match the permissions set when the rows were
            // built.
            await RaisePropertyChanged(nameof(SelectAllTextRead));
            await RaisePropertyChanged(nameof(SelectAllTextWrite));

            // Any document change closes this view; the token is kept so the handler can be
            // unsubscribed.
            _token = _messenger.Subscribe<DocumentChangedMessage>(m => 
            { 
                NavigationService.Close(this); 
            });

            // Ties the unsubscribe to the Subscriptions collection, so it runs when that
            // collection is disposed.
            Disposable.Create(() =>
            {
                _messenger.Unsubscribe<DocumentChangedMessage>(_token);
            }).DisposeWith(Subscriptions);
        }

        private void ToggleSelectAllRead()
        {
            // When every row has read, all rows are cleared; otherwise only unselected rows get
            // Read. Example: with three rows and two already reading, only the third is added.
            if (IsAllUsersSelectedRead)
            {
                RemoveUserFromLayer(Users);
            }
            else
            {
                AddUserToLayer(Users.Where(u => !u.IsSelectedRead), SharedLayerPermission.Read);
            }
        }

        private void ToggleSelectAllWrite()
        {
            if (IsAllUsersSelectedWrite)
            {
                // Clearing uses the same removal as the read toggle, so it sets every row to None
                // rather than only dropping write.
                RemoveUserFromLayer(Users);
            }
            else
            {
                AddUserToLayer(Users.Where(u => !u.IsSelectedWrite), SharedLayerPermission.Write);
            }
        }

        private void AddUserToLayer(IEnumerable<SelectUserForSharedLayerViewModel> users, SharedLayerPermission permission)
        {
            var viewModels = users.ToArray();

            // In both branches only rows with EditPermissionEnabled get the new Permission, and
            // only their Ids go to the service.
            if (_isSmartPathLayer)
            {
                var userIds = viewModels.Where(u => u.EditPermissionEnabled).Do(u => u.Permission = permission).Select(u => u.Id).ToArray();
                // For smart-path layers the service call receives SharedLayerPermission.Read as
                // its level.
                _annotationService.AddOrUpdateUsersToSmartPathLayerPermission(_projectId, _layerId, _documentId, userIds, SharedLayerPermission.Read);
            }
            else
            {
                var userIds = viewModels.Where(u => u.EditPermissionEnabled).Do(u => u.Permission = permission).Select(u => u.Id).ToArray();
                _annotationService.AddUserToLayer(_layerId, userIds, permission);
            }
        }

        private void RemoveUserFromLayer(IEnumerable<SelectUserForSharedLayerViewModel> users)
        {
            var viewModels = users.ToArray();
            if (_isSmartPathLayer)
            {
                // For smart-path layers, removal is sent as an update to None rather than a remove
                // call.
                var userIdsToRemove = viewModels.Where(u => u.EditPermissionEnabled).Do(u => u.Permission = SharedLayerPermission.None).Select(u => u.Id).ToArray();
                _annotationService.AddOrUpdateUsersToSmartPathLayerPermission(_projectId, _layerId, _documentId, userIdsToRemove, SharedLayerPermission.None);
            }
            else
            {
                // No EditPermissionEnabled filter here; every row passed in is cleared and
                // removed.
                var userIdsToRemove = viewModels.Do(u => u.Permission = SharedLayerPermission.None).Select(u => u.Id).ToArray();
                _annotationService.RemoveUserFromLayer(_layerId, userIdsToRemove);
            }
        }

        /// <summary>
        /// Returns false if the current account is not in the project users; the role check depends
        /// on the layer kind.
        /// </summary>
        private bool UserHasEditPermission(bool isSmartPathLayer = false)
        {
            var user = _usersInProject?.FirstOrDefault(u => u.UserId == AccountService.Account!.Id);
            return user is not null && (isSmartPathLayer ? user.ProjectRole.CanEditSmartPathSnapshots() : user.ProjectRole.CanShareHisLayers());
        }
    }
}
