/*
 * Presents one SmartPath takeoff snapshot as a document layer. The constructor turns the
 * snapshot's annotations and geometries into view models, keeps only the types the current
 * platform implements, and publishes them both in dedicated lists and in the base Annotations
 * collection. Lazily created commands handle rename, permission information, delete, visibility
 * toggle and permission change, and they delegate to the annotation, project, SmartPath and
 * document-setting services and to alerts. The snapshot, Name, Permission and IsVisible are shared
 * state that several commands read and update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.Annotations;

/// <summary>
/// Only Public_Read and Shared are supported, which matches the two permission types the
/// constructor accepts.
/// </summary>
public class SmartPathLayerViewModel : LayerViewModel
{
    private TakeoffSnapshot _takeoffSnapshotLayer;
    private string _name;
    private LayerPermission _permission;
    private bool _isVisible;
    private ICommand _renameLayer;
    private ICommand _showPermissionInformation;
    private ICommand _deleteLayer;
    private ICommand _toggleVisibility;
    private ICommand _setPermission;

    /// <summary>
    /// Filled once in the constructor after platform filtering; the same items also sit in the base
    /// Annotations collection, after the geometries.
    /// </summary>
    public ObservableList<SmartPathAnnotationViewModel> SmartPathAnnotations { get; }
    public ObservableList<SmartPathAnnotationViewModel> SmartPathGeometries { get; }
    public TakeoffSnapshot TakeoffSnapshotLayer
    {
        get => _takeoffSnapshotLayer;
        set => SetProperty(ref _takeoffSnapshotLayer, value);
    }
    public override bool SupportsPublicRead => true;
    public override bool SupportsPublicWrite => false;
    public override bool SupportsPrivate => false;
    public override bool SupportsShared => true;
    public override bool SupportsFolderLayers => false;
    /// <summary>
    /// Editing rights come from the annotation service, not from this layer's own permission.
    /// </summary>
    public override bool CanEdit => _annotationService.CanEditSmartPathSnapshots;
    protected override bool IsBusyFolderLayer { get; set; }
    public override string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
    public override LayerPermission Permission
    {
        get => _permission;
        set => SetProperty(ref _permission, value);
    }
    public override bool IsVisible
    {
        get => _isVisible;
        set
        {
            // The hidden-layer count is refreshed only when the value really changes, but
            // unselecting and both visibility updates run on every assignment, including the
            // constructor's.
            if (SetProperty(ref _isVisible, value))
            {
                _annotationService.UpdateNbHiddenLayers();
            }
            UnselectIfNeeded();
            _annotationManager.UpdateAnnotationsVisibilityForSmartPathLayer(Id);
            _annotationService.UpdateSmartPathLayersVisibility(Id, _isVisible);
        }
    }
    /// <summary>
    /// Falls back to Guid.Empty while no snapshot is set, so anything keyed by Id needs the
    /// snapshot assigned first.
    /// </summary>
    public override Guid Id => TakeoffSnapshotLayer?.Id ?? Guid.Empty;
    public override Guid DocumentId => Document.Id;
    public override Guid ProjectId => TakeoffSnapshotLayer.ProjectId;
    /// <summary>
    /// Each command is created on first access and cached, so bindings always get the same
    /// instance.
    /// </summary>
    public override ICommand RenameLayer
        => _renameLayer ??= new MvxAsyncCommand(async () =>
        {
            await ShowRenamePrompt();
        });
    public override ICommand ShowPermissionInformation
        => _showPermissionInformation ??= new MvxAsyncCommand(async () =>
        {
            var message = string.Empty;

            // Only Public_Read and Shared build a message; every other value leaves it empty, so
            // no alert appears.
            switch (Permission)
            {
                case LayerPermission.Public_Read:
                    message = string.Format(Localize("layer_information_public_read"), Name);
                    break;
                case LayerPermission.Shared:
                    var users = await _projectService.GetUsers(ProjectId,false,false,false).ToArrayAsync();

                    // With no project users, a fixed "group empty" text is shown instead of a user
                    // list.
                    if (users.None())
                    {
                        message = Localize("layer_information_group_empty");
                    }
                    else
                    {
                        var usersInfo = await GetSharedUsersInformation(users);
                        message = string.Format(Localize("layer_information_group"), Name, usersInfo);
                    }

                    break;
                case LayerPermission.Public_Write:
                case LayerPermission.Private:
                default:
                    break;
            }

            if (!string.IsNullOrEmpty(message))
            {
                await _asyncAlert.ShowSystem(Localize("layer"), message, Localize("ok"));
            }
        });
    private async Task<string> GetSharedUsersInformation(User[] users)
    {
        // Only users with write access are listed, so each is labelled with the write permission.
        var permissions = await _smartPathService.GetTakeoffSnapshotPermissionsForSnapshot(ProjectId, TakeoffSnapshotLayer.Id);
        var write = Localize("layer_permission_write");
        // Starting with a newline puts the list on its own lines below the localized heading text.
        var sb = new StringBuilder($"{System.Environment.NewLine}");

        foreach (var user in users)
        {
            // A role that cannot read snapshots excludes the user, whatever explicit permission is
            // stored.
            if (!user.ProjectRole.CanReadSmartPathSnapshots())
            {
                continue;
            }

            var shouldAppend = false;
            // If the permission list is null, every user falls back to the role check below.
            var permission = permissions?.FirstOrDefault(u => u.UserId == user.UserId);

            // An explicit entry overrides the role: a user whose role can edit but who has an
            // explicit non-Write entry is left out, while a user with an explicit Write entry is
            // listed whatever the role's edit rights.
            if(permission is null && user.ProjectRole.CanEditSmartPathSnapshots())
            {
                shouldAppend = true;
            }

            if(permission?.Permission == LannoDor.Client.Entities.SmartPath.Permission.Write)
            {
                shouldAppend = true;
            }
            
            if (shouldAppend)
            {
                // Each listed user becomes a blank line, the full name, the email and the write
                // label.
                sb.AppendLine($"{System.Environment.NewLine}{user.FullName}");
                sb.AppendLine($"{user.Email}");
                sb.AppendLine($"({write})");
            }
        }

        return sb.ToString();
    }
    public override ICommand DeleteLayer
        => _deleteLayer ??= new MvxAsyncCommand(
            async () =>
            {
                var message = string.Format(Localize("delete_layer_description"), Name);

                // The extra warning counts only SmartPathAnnotations; geometries alone do not
                // trigger it.
                if (SmartPathAnnotations.Count > 0)
                {
                    message += System.Environment.NewLine + Localize("delete_layer_description_with_annotations");
                }

                var shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_layer_title"),
                    message, Localize("yes"), Localize("no"));

                if (shouldContinue)
                {
                    // Deletion runs only after the user confirms; this command leaves the local
                    // layer state as it is.
                    await _annotationService.DeleteSmartPathLayer(TakeoffSnapshotLayer.ProjectId, Id);
                }
            });
    public override ICommand ToggleVisibility
        => _toggleVisibility ??= new MvxAsyncCommand(async () =>
        {
            // Going through the setter fires its side effects before the new value is stored per
            // document.
            IsVisible = !IsVisible;
            await _documentSettingService.UpdateSmartPathLayerVisibility(DocumentId, Id, IsVisible);

            // Hiding a layer never changes the document filters.
            if (!IsVisible)
            {
                return;
            }

            // When the layer is shown but a filter would hide it anyway (hide all, or hide all
            // except mine for a layer the user does not own), both filters are turned off so the
            // layer actually appears.
            if (_annotationService.AnnotationFilterHideAll
               || (_annotationService.AnnotationFilterHideAllExceptMine && !IsOwner))
            {
                _annotationService.SetAnnotationDocumentFilters(false, false);
            }
        });
    public override ICommand SetPermission
        => _setPermission ??= new MvxAsyncCommand<LayerPermission>(async x =>
            {
                switch (x)
                {
                    // Unsupported permissions are ignored silently.
                    case LayerPermission.Public_Write or LayerPermission.Private: return;
                    default: break;
                }

                // The project is fetched so the user's role decides whether the change may be
                // saved.
                var project = await _projectService.GetSimpleProject(_takeoffSnapshotLayer.ProjectId);

                if (project.ProjectRole.CanEditSmartPathSnapshots())
                {
                    // Only the two values that pass the early return reach this mapping.
                    var permissionType = x switch
                    {
                        LayerPermission.Public_Read => PermissionType.Feature_Read,
                        LayerPermission.Shared => PermissionType.Feature_Write
                    };

                    // The snapshot, the local Permission and the server are updated in that order,
                    // and only when the type actually differs.
                    if (_takeoffSnapshotLayer.PermissionType != permissionType)
                    {
                        _takeoffSnapshotLayer.PermissionType = permissionType;
                        Permission = x;
                        await _annotationService.ChangeSmartPathPermission(_takeoffSnapshotLayer.ProjectId, _takeoffSnapshotLayer.Id, permissionType);
                    }
                }
                
                // Shared always opens user selection, even when the role check failed or the type
                // was unchanged.
                if (x == LayerPermission.Shared)
                {
                    // The navigation context follows the screen that started the change: measure
                    // groups, count groups, or the general layer manager.
                    var context = IsChangingMeasureGroupLayers
                        ? MeasureGroupsViewModel.StaticContext
                        : IsChangingCountGroupLayers
                            ? "CountViewModel"
                            : ManageLayersViewModel.StaticContext;
                    this.ShowViewModel<SelectUsersForSharedLayerViewModel>(context,
                        new LayerParams
                        {
                            Id = _takeoffSnapshotLayer.Id,
                            ProjectId = _takeoffSnapshotLayer.ProjectId,
                            DocumentId = DocumentId,
                            IsSmartPathLayer = true
                        });
                }
            });
    public SmartPathLayerViewModel(TakeoffSnapshot snapshot, Document document, Func<IList<User>> usersInProjectProvider, bool isVisible, IDeviceInfo deviceInfo, Func<AnnotationViewModel, bool> isAnnotationHidden = null, bool smartPath2Enabled = false, bool smartPath3Enabled = false) 
        : base(document, usersInProjectProvider)
    {
        // The snapshot is set first because Id, ProjectId and the IsVisible setter below depend on
        // it.
        TakeoffSnapshotLayer = snapshot;
        Name = snapshot.Name;
        // Feature_Write maps to Shared and Feature_Read to Public_Read; any other type throws, so
        // the layer cannot be built.
        Permission = snapshot.PermissionType switch
        {
            PermissionType.Feature_Write => LayerPermission.Shared,
            PermissionType.Feature_Read => LayerPermission.Public_Read,
            _ =>throw new ArgumentException($"Invalid permission type for SmartPath snapshot: {snapshot.PermissionType}", nameof(snapshot))
        };
        IsVisible = isVisible;
        IsSelected = false;

        var annotations = new List<SmartPathAnnotationViewModel>();
        // Annotations are ordered by the draw order of their type.
        foreach (var annotation in snapshot.Annotations.Safe().OrderBy(a => a.SmartPathAnnotationType.GetDrawOrder()))
        {
            // A failing annotation is logged and skipped, so one bad item does not stop the whole
            // layer from loading.
            try
            {
                var viewModel = new SmartPathAnnotationViewModel(Name, annotation, Document, smartPath3Enabled);
                viewModel.IsHiddenByFilter = isAnnotationHidden?.Invoke(viewModel) ?? false;
                annotations.Add(viewModel);
            }
            catch (Exception ex)
            {
                ex.LogException($"SmartPathLayerViewModel.ctor: failed for annotation {annotation?.Id} ({annotation?.DrawingToolId})");
            }
        }

        var geometries = new List<SmartPathAnnotationViewModel>();
        // Geometries are ordered by template name; unlike annotations, their view models also
        // receive the SmartPath2 flag.
        foreach (var geometry in snapshot.Geometries.Safe().OrderBy(g => g.TakeoffTemplateName))
        {
            try
            {
                var viewModel = new SmartPathAnnotationViewModel(Name, geometry, Document, smartPath2Enabled, smartPath3Enabled);
                viewModel.IsHiddenByFilter = isAnnotationHidden?.Invoke(viewModel) ?? false;
                geometries.Add(viewModel);
            }
            catch (Exception ex)
            {
                ex.LogException($"SmartPathLayerViewModel.ctor: failed for geometry {geometry?.Id} ({geometry?.DrawingToolId})");
            }
        }

        // WPF is checked first, then iOS; any other device uses the Android list.
        var implementedTypes = deviceInfo.IsWPF()
            ? AnnotationService.WPF_Implemented_Estimate_Annotations
            : deviceInfo.IsIos()
                ? AnnotationService.iOS_Implemented_Estimate_Annotations
                : AnnotationService.Android_Implemented_Estimate_Annotations;

        // SmartPath3 types are removed from the allowed list unless that feature is enabled.
        if(!smartPath3Enabled)
        {
            implementedTypes = implementedTypes.Except(AnnotationService.SmartPath3_Estimate_Annotations).ToArray();
        }

        geometries = RemoveUnimplementedGeometries(geometries, implementedTypes);
        annotations = RemoveUnimplementedAnnotations(annotations, implementedTypes);
        SmartPathGeometries = new ObservableList<SmartPathAnnotationViewModel>(geometries);
        SmartPathAnnotations = new ObservableList<SmartPathAnnotationViewModel>(annotations);
        // The base collection may still be null here, so it is created before geometries and then
        // annotations are appended.
        Annotations ??= [];
        Annotations.AddRange(geometries);
        Annotations.AddRange(annotations);
    }

    private List<SmartPathAnnotationViewModel> RemoveUnimplementedGeometries(List<SmartPathAnnotationViewModel> geometries, SmartPathAnnotationType[] implementedTypes)
    {
        // An item is dropped when no allowed type equals its type; with an empty allowed list, All
        // is true for every item, so everything is removed.
        var toRemove = geometries
            .Where(x => implementedTypes
                .All(implementedType => implementedType != x.SmartPathGeometry.SmartPathAnnotationType));

        // Except also yields each remaining item only once, by the view model's equality.
        return geometries.Except(toRemove).ToList();
    }
    private List<SmartPathAnnotationViewModel> RemoveUnimplementedAnnotations(List<SmartPathAnnotationViewModel> annotations, SmartPathAnnotationType[] implementedTypes)
    {
        var toRemove = annotations
            .Where(x => implementedTypes
                .All(implementedType => implementedType != x.SmartPathAnnotation.SmartPathAnnotationType));

        return annotations.Except(toRemove).ToList();
    }
    /// <summary>
    /// Keeps a hidden layer from staying selected.
    /// </summary>
    private void UnselectIfNeeded()
    {
        if (!IsVisible && IsSelected)
        {
            IsSelected = false;
        }
    }
    private async Task ShowRenamePrompt()
    {
        var name = Name;
        var takeoffSnapshotName = await _asyncAlert.Prompt(Localize("rename_layer"), null,
            Localize("ok"), Localize("cancel"), "", false, prefilledValue: name);

        // A null result means the prompt was cancelled, so nothing changes.
        if (takeoffSnapshotName == null) return;

        if (!string.IsNullOrWhiteSpace(takeoffSnapshotName))
        {
            // The server rename comes before the local update, so if the call throws, Name keeps
            // its old value.
            await _annotationService.RenameSmartPathLayer(TakeoffSnapshotLayer.ProjectId, TakeoffSnapshotLayer.Id, takeoffSnapshotName);
            Name = takeoffSnapshotName;
        }
        else
        {
            await _asyncAlert.ShowSystem(Localize("error"), Localize("layer_error_noname_description"),
                Localize("ok"));

            // A blank or whitespace name shows an error and prompts again, repeating until a valid
            // name is entered or the prompt is cancelled.
            await ShowRenamePrompt();
        }
    }
}
