/*
 * Represents one user's sharing permission on a layer and toggles read or read-write access,
 * applying each change at once through the annotation service. Smart-path layers support read only
 * and store the resulting permission, including None, through one add-or-update call. Other layers
 * add the user to the layer or remove them. The two observables let subscribers react when this
 * row's read or write selection changes.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Database.Entities;
using Unit = System.Reactive.Unit;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class SelectUserForSharedLayerViewModel : MvxViewModel
    {
        private readonly IAnnotationService _annotationService;
        private readonly ICommandFactory _commandFactory;
        private readonly Guid ProjectId;
        private readonly Guid LayerId;
        private readonly Guid? _documentId;
        private readonly User _user;
        private SharedLayerPermission _permission;
        private bool _isSmartPathLayer { get; set; }

        public Guid Id => _user.UserId;
        public string FullName => _user.FullName;
        public string Email => _user.Email;

        public bool SupportsWrite { get; set; }

        public bool IsSelectedRead => Permission.HasFlag(SharedLayerPermission.Read);

        public bool IsSelectedWrite => Permission.HasFlag(SharedLayerPermission.Write);

        public bool EditPermissionEnabled { get; set; }

        public SharedLayerPermission Permission
        {
            get => _permission;
            set
            {
                if (SetProperty(ref _permission, value))
                {
                    RaisePropertyChanged(nameof(IsSelectedRead));
                    RaisePropertyChanged(nameof(IsSelectedWrite));
                    // The read command is disabled while write is held, so its enabled state must
                    // be refreshed on every permission change.
                    SelectReadCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand SelectReadCommand { get; set; }
        public ICommand SelectWriteCommand { get; set; }
        public SelectUserForSharedLayerViewModel(Guid projectId, Guid layerId, User user, Guid? documentId = null, bool isSmartPathLayer = false)
        {
            ProjectId = projectId;
            LayerId = layerId;
            _user = user;
            _documentId = documentId;
            _isSmartPathLayer = isSmartPathLayer;
            // Write is offered only for layers that are not smart-path layers.
            SupportsWrite = !isSmartPathLayer;
            // Services come from the MvvmCross container rather than from constructor parameters.
            // Commands are built last, after the services they call are resolved.
            _commandFactory = Mvx.IoCProvider.Resolve<ICommandFactory>();
            _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
            InitCommands();
        }

        private void InitCommands()
        {
            // Write implies read, so read cannot be toggled while write is set. Clearing that
            // state goes through the write command.
            SelectReadCommand = _commandFactory.CreateCommand(() => TogglePermission(SharedLayerPermission.Read), () => !IsSelectedWrite);
            // Write always sets Read together with Write. HasFlag on the pair is true only when
            // both flags are set, so from Read it grants Read|Write, and from Read|Write it clears
            // to None.
            SelectWriteCommand = _commandFactory.CreateCommand(() => TogglePermission(SharedLayerPermission.Read | SharedLayerPermission.Write));
        }

        private void TogglePermission(SharedLayerPermission permission)
        {
            if (_isSmartPathLayer)
            {
                // Toggles between None and the requested permission. None is still sent to the
                // service instead of removing the user.
                Permission = Permission.HasFlag(permission) ? SharedLayerPermission.None : permission;
                _annotationService.AddOrUpdateUsersToSmartPathLayerPermission(ProjectId, LayerId, _documentId, _user.UserId, Permission);
            }
            else
            {
                if (Permission.HasFlag(permission))
                {
                    // remove permission
                    Permission = SharedLayerPermission.None;
                    _annotationService.RemoveUserFromLayer(LayerId, Id);
                }
                else
                {
                    // Granting replaces the current flags rather than adding to them, so Read
                    // followed by write becomes Read|Write.
                    Permission = permission;
                    _annotationService.AddUserToLayer(LayerId, Id, permission);
                }
            }
        }

        public IObservable<Unit> ObserveIsSelectedReadChanged()
        {
            // Each subscription attaches its own PropertyChanged handler and detaches it on
            // disposal. Only the IsSelectedRead notification passes through, mapped to Unit.
            return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => PropertyChanged += h,
                    h => PropertyChanged -= h)
                .Where(arg => arg.EventArgs.PropertyName == nameof(IsSelectedRead))
                .SelectUnit();
        }

        public IObservable<Unit> ObserveIsSelectedWriteChanged()
        {
            return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => PropertyChanged += h,
                    h => PropertyChanged -= h)
                .Where(arg => arg.EventArgs.PropertyName == nameof(IsSelectedWrite))
                .SelectUnit();
        }
    }
}
