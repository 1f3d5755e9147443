/*
 * Backs the favorites screen of a project by mirroring browse-service state (context info,
 * multi-selection, search query, selection changes and download counts) into bindable properties
 * through subscriptions made in the constructor. Each time the view appears it switches the browse
 * service into the favorites context under a fresh cancellation token held in a SerialDisposable,
 * and that token is cancelled when the view disappears or appears again. Commands act on the
 * service-owned Items collection to select, rename, delete, take offline, download or share
 * favorites. Downloads and link shares share one export path: check connectivity, open the export
 * configuration view, await its completion, build a filter, call the project service, reset
 * multi-select, then report the result or open a share popover.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Core.ViewModels.Browse.ExportDocument;
using LannoDor.Core.ViewModels.Favorites;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Browse;

public class FavoritesViewModel : MakeAvailableOfflineViewModel
{
    private readonly IFavoriteService _favoriteService;
    private readonly IAsyncAlert _asyncAlert;
    private readonly ProjectService _projectService;
    private readonly ApplicationService _applicationService;
    private readonly ModalExportDocumentConfigService _exportDocumentConfigService;
    /// <summary>
    /// Holds at most one CancellationDisposable for the current favorites-context switch; assigning
    /// a new one or null disposes the previous one, which cancels its token.
    /// </summary>
    private readonly SerialDisposable _contextDisposable;

    public FavoritesViewModel(
        IProjectBrowseService projectBrowseService,
        DocumentDownloadService documentDownloadService,
        IFavoriteService favoriteService,
        IAsyncAlert asyncAlert,
        ProjectService projectService,
        ApplicationService applicationService,
        ModalExportDocumentConfigService exportDocumentConfigService
    ) : base(asyncAlert, projectBrowseService, documentDownloadService)
    {
        _favoriteService = favoriteService;
        _asyncAlert = asyncAlert;
        _projectService = projectService;
        _applicationService = applicationService;
        _exportDocumentConfigService = exportDocumentConfigService;

        _contextDisposable = new SerialDisposable();
        // Registering it with the base Subscriptions ties its lifetime to theirs, so a pending
        // context token is also cancelled when those subscriptions are disposed.
        _contextDisposable.DisposeWith(Subscriptions);

        // Each Observe pairs a browse-service stream with a setter, so these bindable properties
        // follow the service rather than being set by the view.
        Observe(
            _projectBrowseService.GetAndObserveCurrentContextInfo(),
            contextInfo => CurrentContextInfo = contextInfo
        );

        Observe(
            _projectBrowseService.GetAndObserveMultiSelectionActivated(),
            multiSelectActivated => MultiSelectionActivated = multiSelectActivated
        );

        // SelectedIsOwned is true when no selected item is unowned, which also makes it true when
        // nothing is selected, since Any over an empty sequence is false; e.g. two selected items
        // where one is not owned gives false.
        Observe(_projectBrowseService.GetAndObserveAnyItemSelected(), (anyItemSelected) =>
        {
            // Set SelectedIsOwned, based on bool if any items that is not owned, is selected
            SelectedIsOwned = !Items
                .Where(i => i.Selected)
                .Any(i => !i.CurrentUserIsOwner);
            LabelForSelectUnselectToggle = anyItemSelected ? Localize("multiselection_unselect_all") : Localize("multiselection_select_all");
        });

        Observe(_projectBrowseService.GetAndObserveFavoritesSearchQuery(), searchQuery => SearchQuery = searchQuery);

        Observe(
            documentDownloadService.ObserveCurrentlyDownloadingCount(),
            currentlyDownloadingCount =>
            {
                // The download-count stream carries a project key with each count, so only counts
                // for this view's ProjectId reach CurrentlyDownloadingCount.
                if (currentlyDownloadingCount.Key == ProjectId)
                {
                    CurrentlyDownloadingCount = currentlyDownloadingCount.Value;
                }
            }
        );
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);
        IsViewOnTop = true;
        // Creating the token replaces any earlier one, so a context change still running from a
        // previous appearance is cancelled before the new one starts.
        var token = GetContextCancellationToken();
        // Started without awaiting, so the view appears before the favorites context has finished
        // loading.
        _projectBrowseService.ChangeToFavoritesContext(token, ProjectId, null, null).FireAndForget();
    }

    public override void ViewWillDisappear()
    {
        // Setting null disposes the current CancellationDisposable, cancelling a context change
        // that is still in flight when the view leaves.
        _contextDisposable.Disposable = null;
        IsViewOnTop = false;
        base.ViewWillDisappear();
    }

    private CancellationToken GetContextCancellationToken()
    {
        var disposable = new CancellationDisposable();
        _contextDisposable.Disposable = disposable;
        return disposable.Token;
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        var project = await _projectService.GetSimpleProject(ProjectId);
        // The folder context menu reads this value lazily, so it reflects the role once Initialize
        // has finished.
        CanShareWithALink = project.ProjectRole.CanShareWithALink();
    }

    #region Observables

    private bool _canShareWithALink;
    public bool CanShareWithALink
    {
        get => _canShareWithALink;
        set => SetProperty(ref _canShareWithALink, value);
    }

    private bool _selectedIsOwned;
    public bool SelectedIsOwned
    {
        get => _selectedIsOwned;
        set => SetProperty(ref _selectedIsOwned, value);
    }

    private int _currentlyDownloadingCount;
    public int CurrentlyDownloadingCount
    {
        get => _currentlyDownloadingCount;
        set => SetProperty(ref _currentlyDownloadingCount, value);
    }

    private bool _multiSelectionActivated;
    public bool MultiSelectionActivated
    {
        get => _multiSelectionActivated;
        set => SetProperty(ref _multiSelectionActivated, value);
    }

    private string _labelForSelectUnselectToggle;
    public string LabelForSelectUnselectToggle
    {
        get => _labelForSelectUnselectToggle;
        set => SetProperty(ref _labelForSelectUnselectToggle, value);
    }

    private string _searchQuery;
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // SetProperty returns true only when the value actually changes, so a query echoed
            // back from the service with the same text does not trigger another update and loop.
            if (SetProperty(ref _searchQuery, value))
            {
                // Side views are closed before the new query is sent to the service.
                CloseSideViews();
                _projectBrowseService.UpdateFavoritesSearchQuery(CancellationToken.None, value).FireAndForget();
            }
        }
    }

    private ContextInfo _currentContextInfo;
    public ContextInfo CurrentContextInfo
    {
        get => _currentContextInfo;
        set => SetProperty(ref _currentContextInfo, value);
    }

    /// <summary>
    /// Not cached here: every access returns the service's collection, so Remove calls below change
    /// the service-owned list that the UI is bound to.
    /// </summary>
    public ObservableCollection<FavoriteItemViewModel> Items => _projectBrowseService.GetObservableFavorites();

    #endregion

    #region Commands

    private ICommand _folderContextMenu;
    public ICommand FolderContextMenu => _folderContextMenu ?? (_folderContextMenu = new MvxCommand<object>(sender =>
    {
        // Use an anonymous function (that returns a bool) due to FolderViewMenuViewModel being instantiated lazily
        ShowPopoverViewModel<FolderViewMenuViewModel>(sender, () => CanShareWithALink);
    }));

    private ICommand _enableMultiSelect;
    public ICommand EnableMultiSelect => _enableMultiSelect ?? (_enableMultiSelect = new MvxAsyncCommand(async () =>
    {
        await _projectBrowseService.SetMultiSelectionActivated(true);
        // Side views are closed only after the service has switched multi-selection on.
        CloseSideViews();
    }));

    private ICommand _disableMultiSelect;
    public ICommand DisableMultiSelect => _disableMultiSelect ?? (_disableMultiSelect = new MvxAsyncCommand(async () =>
    {
        await _projectBrowseService.SetMultiSelectionActivated(false);
    }));

    private bool _selectAllToggleValue;
    public bool SelectAllToggleValue
    {
        get => _selectAllToggleValue;
        // When the value is unchanged, PropertyChanged is still raised so a bound toggle that the
        // user flipped locally is pushed back to the stored value; e.g. the service returning true
        // twice still refreshes the control.
        set { if (!SetProperty(ref _selectAllToggleValue, value)) RaisePropertyChanged(() => SelectAllToggleValue); }
    }

    private ICommand _toggleSelectUnselectAll;
    public ICommand ToggleSelectUnselectAll => _toggleSelectUnselectAll ?? (_toggleSelectUnselectAll = new MvxAsyncCommand(async () =>
    {
        // The service decides the new select-all state and returns it; the toggle only displays
        // that result.
        SelectAllToggleValue = await _projectBrowseService.ToggleSelectUnselectAll();
    }));

    private ICommand _itemSelected;
    public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvxCommand<FavoriteItemViewModel>(item =>
    {
        // In multi-selection mode a tap toggles the item; otherwise it opens the favorite's folder
        // view for this project.
        if (_multiSelectionActivated)
        {
            item.Toggle();
        }
        else
        {
            ShowViewModel<FolderViewModel, FolderNavModel>(new FolderNavModel { ProjectId = ProjectId, FavouriteId = item.Favorite.Id });
        }
    }));

    private ICommand _multiItemSelectCommand;
    public ICommand MultiItemSelectCommand => _multiItemSelectCommand ?? (_multiItemSelectCommand = new MvxCommand<FavoriteItemViewModel>((item) =>
    {
        // Flips selection directly and recomputes SelectedIsOwned here with the same rule as the
        // constructor's selection subscription.
        item.Selected = !item.Selected;

        // Set SelectedIsOwned, based on bool if any items that is not owned, is selected
        SelectedIsOwned = !Items
            .Where(i => i.Selected)
            .Any(i => !i.CurrentUserIsOwner);
    }));

    private ICommand _renameFavorite;
    public ICommand RenameFavorite => _renameFavorite ?? (_renameFavorite = new MvxAsyncCommand<FavoriteItemViewModel>(async item =>
    {
        await ShowRenamePrompt(item);
    }));

    private async Task ShowRenamePrompt(FavoriteItemViewModel item)
    {
        // The prompt is prefilled with the current name, which is the last argument; a null result
        // means the user cancelled.
        var newNameResult = await _asyncAlert.Prompt(
            string.Format(Localize("favorites_rename_prompt"), item.Favorite.Name),
            null,
            Localize("ok"),
            Localize("cancel"),
            string.Empty,
            false,
            false,
            false,
            false,
            item.Favorite.Name
        );

        var newName = newNameResult;

        if (newName is null)
        {
            return;
        }

        // Trimming before the comparison means input such as "  Plans " for a favorite named
        // "Plans" returns without renaming.
        newName = newName.Trim();

        if (newName == item.Favorite.Name)
        {
            return;
        }

        // Exact, case-sensitive match against every item's name; the item's own unchanged name was
        // already handled above, so it cannot trigger this.
        var nameAlreadyExists = Items.Any(x => x.Favorite.Name == newName);

        // Empty or whitespace-only input and duplicate names are both rejected; when both apply,
        // the duplicate message is shown.
        if (string.IsNullOrWhiteSpace(newName) is false && nameAlreadyExists is false)
        {
            // The server rename is awaited before the local name changes, so if it throws the item
            // keeps its old name.
            await _favoriteService.RenameFavorite(item.Favorite.Id, newName);
            item.Name = newName;
        }
        else
        {
            // After the error alert the prompt opens again recursively, repeating until the user
            // enters an acceptable name or cancels.
            await _asyncAlert.ShowSystem(
                Localize("favorite_action_renamefavorite"),
                nameAlreadyExists ? Localize("favorites_name_already_exists") : Localize("favorites_name_required"),
                Localize("ok"),
                null
            );
            // Reopen the rename prompt if it failed
            await ShowRenamePrompt(item);
        }
    }

    private ICommand _deleteFavorite;
    public ICommand DeleteFavorite => _deleteFavorite ?? (_deleteFavorite = new MvxAsyncCommand<FavoriteItemViewModel>(async item =>
    {
        // ShowSystem resolves to false when the user picks "no", and nothing is deleted then.
        var shouldContinue = await _asyncAlert.ShowSystem(
            Localize("favorite_action_deletefavorite"),
            string.Format(Localize("favorites_delete_confirm"), item.Favorite.Name),
            Localize("yes"),
            Localize("no")
        );

        if (shouldContinue is false)
        {
            return;
        }

        // The server delete is not awaited; the item leaves Items at once and the context info
        // refresh also runs in the background.
        _favoriteService.DeleteFavorite(item.Favorite.Id).FireAndForget();
        // Remove from collection to update UI
        Items.Remove(item);
        _projectBrowseService.UpdateContextInfo().FireAndForget();
    }));

    private ICommand _deleteFavorites;
    public ICommand DeleteFavorites => _deleteFavorites ?? (_deleteFavorites = new MvxAsyncCommand(async () =>
    {
        // ToList takes a snapshot so the loop below can remove items from Items; enumerating the
        // live Where while removing would throw InvalidOperationException.
        var selected = Items.Where(x => x.Selected).ToList();

        if (selected.Count == 0)
        {
            await _asyncAlert.ShowSystem(
                Localize("favorites_dialog_title"),
                Localize("multiselection_no_item_selected"),
                Localize("ok")
            );
            return;
        }

        // One selected favorite gets a confirmation with its name; two or more get a generic
        // message.
        var message = selected.Count == 1
            ? string.Format(Localize("favorites_delete_confirm"), selected.First().Favorite.Name)
            : Localize("favorites_delete_multiple_confirm");

        var shouldContinue = await _asyncAlert.ShowSystem(
            Localize("favorite_action_deletefavorite"),
            message,
            Localize("yes"),
            Localize("no")
        );

        if (shouldContinue is false)
        {
            return;
        }

        // Delete all selected favorites
        foreach (var item in selected)
        {
            _favoriteService.DeleteFavorite(item.Favorite.Id).FireAndForget();
            // Remove from collection to update UI
            Items.Remove(item);
        }
        // Multi-selection is switched off without awaiting once the selected favorites have been
        // removed.
        _projectBrowseService.SetMultiSelectionActivated(false).FireAndForget();
    }));

    private ICommand _makeItemAvailableOffline;
    public ICommand MakeItemAvailableOffline => _makeItemAvailableOffline ?? (_makeItemAvailableOffline = new MvxAsyncCommand<FavoriteItemViewModel>(item =>
        MakeAvailableOffline(item)
    ));

    private ICommand _makeItemsAvailableOffline;
    public ICommand MakeItemsAvailableOffline => _makeItemsAvailableOffline ?? (_makeItemsAvailableOffline = new MvxAsyncCommand(() =>
    {
        // A snapshot of the selected favorites is handed to the base offline routine in one call.
        var favorites = Items.Where(x => x.Selected).ToArray();
        return MakeAvailableOffline(favorites);
    }));

    private ICommand _removeItemFromOffline;
    public ICommand RemoveItemFromOffline => _removeItemFromOffline ?? (_removeItemFromOffline = new MvxAsyncCommand<FavoriteItemViewModel>(RemoveFromOffline));

    private bool _isViewOnTop;
    /// <summary>
    /// True between ViewWillAppear and ViewWillDisappear.
    /// </summary>
    public bool IsViewOnTop
    {
        get => _isViewOnTop;
        set => SetProperty(ref _isViewOnTop, value);
    }

    private ICommand _downloadItem;
    public ICommand DownloadItem => _downloadItem ?? (_downloadItem = new MvxAsyncCommand<FavoriteItemViewModel>(async favorite =>
    {
        // A favorite becomes one document set made from its document ids, folder ids and display
        // name.
        var documentSet = new ExportArchiveDocumentSet
        {
            DocumentIds = favorite.Favorite.Documents.Select(d => d.Id).ToList(),
            FolderIds = favorite.Favorite.Folders.Select(f => f.Id).ToList(),
            Name = favorite.Name
        };

        // False selects the download path of Export rather than link sharing.
        await Export(documentSet, false);
    }));

    private ICommand _downloadItems;
    public ICommand DownloadItems => _downloadItems ?? (_downloadItems = new MvxAsyncCommand(async () =>
    {
        // Items are read through the base selectable type and cast back to FavoriteItemViewModel
        // in the loop to reach each favorite's documents and folders.
        var itemsSelected = Items.Cast<SelectableDownloadableItemViewModel>().Where(x => x.Selected).ToList();

        if (itemsSelected.Count == 0)
        {
            await _asyncAlert.ShowSystem(
                Localize("download_dialog_title"),
                Localize("multiselection_no_item_selected"),
                Localize("ok")
            );
            return;
        }

        // One document set is built per selected favorite, in selection order.
        var documentSets = new List<ExportArchiveDocumentSet>();
        
        foreach (var item in itemsSelected)
        {
            var favorite = item as FavoriteItemViewModel;
            var documentIds = favorite.Favorite.Documents.Select(d => d.Id).ToList();
            var folderIds = favorite.Favorite.Folders.Select(f => f.Id).ToList();

            documentSets.Add(new ExportArchiveDocumentSet
            {
                DocumentIds = documentIds,
                FolderIds = folderIds,
                Name = favorite.Name
            });
        }

        await Export(documentSets, false);
    }));

    private ICommand _shareItemWithALink;
    public ICommand ShareItemWithALink => _shareItemWithALink ?? (_shareItemWithALink = new MvxAsyncCommand<FavoriteItemViewModel>(async favorite =>
    {
        var documentSet = new ExportArchiveDocumentSet
        {
            DocumentIds = favorite.Favorite.Documents.Select(d => d.Id).ToList(),
            FolderIds = favorite.Favorite.Folders.Select(f => f.Id).ToList(),
            Name = favorite.Name
        };

        // Same document set as DownloadItem, but true sends it down the share-link path.
        await Export(documentSet, true);
    }));

    private ICommand _shareItemsWithALink;
    public ICommand ShareItemsWithALink => _shareItemsWithALink ?? (_shareItemsWithALink = new MvxAsyncCommand(async () =>
    {
        // Same gathering as DownloadItems, except that an empty selection shows the share-link
        // dialog title.
        var itemsSelected = Items.Cast<SelectableDownloadableItemViewModel>().Where(x => x.Selected).ToList();

        if (itemsSelected.Count == 0)
        {
            await _asyncAlert.ShowSystem(
                Localize("sharealink_dialog_title"),
                Localize("multiselection_no_item_selected"),
                Localize("ok")
            );
            return;
        }

        var documentSets = new List<ExportArchiveDocumentSet>();
        
        foreach (var item in itemsSelected)
        {
            var favorite = item as FavoriteItemViewModel;
            var documentIds = favorite.Favorite.Documents.Select(d => d.Id).ToList();
            var folderIds = favorite.Favorite.Folders.Select(f => f.Id).ToList();

            documentSets.Add(new ExportArchiveDocumentSet
            {
                DocumentIds = documentIds,
                FolderIds = folderIds,
                Name = favorite.Name
            });
        }

        await Export(documentSets, true);
    }));

    private ICommand _shareFavoriteCommand;
    public ICommand ShareFavoriteCommand => _shareFavoriteCommand ?? (_shareFavoriteCommand = new MvxCommand<FavoriteItemViewModel>(favorite =>
    {
        // Opens the sharing manager with a one-element id list for this favorite.
        ShowViewModel<ManageSharedFavoritesViewModel, SharedFavouritesNavModel>(new SharedFavouritesNavModel
        {
            ProjectId = ProjectId,
            SelectedIds = [favorite.Favorite.Id]
        });
    }));

    private ICommand _shareItemsCommand;
    public ICommand ShareItemsCommand => _shareItemsCommand ?? (_shareItemsCommand = new MvxCommand(() =>
    {
        // The id list may be empty; the sharing manager is opened even when nothing is selected.
        var selectedIds = Items
            .Where(x => x.Selected)
            .Select(x => x.Favorite.Id)
            .ToList();

        ShowViewModel<ManageSharedFavoritesViewModel, SharedFavouritesNavModel>(new SharedFavouritesNavModel
        {
            ProjectId = ProjectId,
            SelectedIds = selectedIds
        });
    }));

    /// <summary>
    /// Wraps a single set in a list so both single-item and multi-item commands share one export
    /// path.
    /// </summary>
    private async Task Export(ExportArchiveDocumentSet documentSet, bool isShare)
    {
        var documentSets = new List<ExportArchiveDocumentSet> { documentSet };

        await Export(documentSets, isShare);
    }

    /// <summary>
    /// Runs the whole export: connectivity check, configuration view, filter building, the
    /// project-service call, then a result alert or share popover; isShare switches every dialog
    /// text and the final step.
    /// </summary>
    private async Task Export(List<ExportArchiveDocumentSet> documentSets, bool isShare)
    {
        // If no internet, don't bother trying
        if (IsConnected is false)
        {
            var title = Localize(isShare ? "sharealink_dialog_title" : "download_dialog_title");
            var message = Localize(isShare ? "sharealink_dialog_error_no_connection" : "download_dialog_error_no_connection");
            await _asyncAlert.ShowSystem(title, message, Localize("ok"));
            return;
        }

        // Ids from all sets are flattened and de-duplicated for the config view, e.g. documents
        // {1,2} and {2,3} become {1,2,3}; set names are not passed there.
        ShowViewModel<ExportDocumentConfigViewModel, ExportDocumentConfigNavModel>(new ExportDocumentConfigNavModel
        {
            FolderIds = documentSets.SelectMany(d => d.FolderIds).Distinct().ToArray(),
            DocumentIds = documentSets.SelectMany(d => d.DocumentIds).Distinct().ToArray(),
            IsShare = isShare
        });

        
        // Waits for the user to finish the config view; false means they left it, so nothing is
        // exported and multi-select is left as it is.
        var completed = await _exportDocumentConfigService.AwaitSelectionCompleted();
        if (completed is false)
        {
            return;
        }
        
        ExportArchiveResponse result;

        // The progress indicator is disposed when the block ends, even if the filter lookup or the
        // export throws.
        using (Progress(true, true, "loading_please_wait"))
        {
            // Get ExportArchiveFilter
            var archiveFilter = await GetExportArchiveFilter();

            // Get ArchiveType
            var archiveType = await _exportDocumentConfigService.GetArchiveType();

            // The full per-favorite sets go to the project service together with the filter and
            // the archive type chosen in the config view.
            result = await _projectService.Export(ProjectId, isShare, documentSets, archiveFilter, archiveType);
        }

        // Reset multi select, since everything has been downloaded
        ToggleSelectUnselectAll.Execute(null);
        DisableMultiSelect.Execute(null);

        // No response, i.e. something went wrong
        if (result is null)
        {
            var title = Localize(isShare ? "sharealink_dialog_title" : "download_dialog_title");
            var message = Localize(isShare ? "sharealink_dialog_email_error" : "download_dialog_email_error");
            await _asyncAlert.ShowSystem(title, message, Localize("ok"));
            return;
        }

        // A share opens the email popover with the link; a download only shows a confirmation
        // alert.
        if (isShare)
        {
            SendShareLinkEmail(result);
        }
        else
        {
            await _asyncAlert.ShowSystem(Localize("download_dialog_title"), Localize("download_dialog_email_sent"), Localize("ok"));
        }
    }

    /// <summary>
    /// Combines the config view's choices, fetched with four sequential awaits, with the browse
    /// service's current search query, selected tags and selected versions.
    /// </summary>
    private async Task<ExportArchiveFilter> GetExportArchiveFilter()
    {
        var layerPermission = await _exportDocumentConfigService.GetLayerPermission();
        var folderLayerIds = await _exportDocumentConfigService.GetSelectedFolderLayerIds();
        var includeAllRevisions = await _exportDocumentConfigService.GetIncludeAllRevisions();
        var includeOnlyPdfs = await _exportDocumentConfigService.GetIncludeOnlyPdfs();

        // Each annotation flag is tested on its own, so a permission combining Private and Public
        // sets both HasMyAnnotations and HasPublicAnnotations.
        return new ExportArchiveFilter
        {
            SearchString = SearchQuery,
            Tags = _projectBrowseService.GetSelectedTags().Select(t => t.TagName).ToList(),
            VersionIds = _projectBrowseService.GetSelectedVersions().Select(v => v.Id).ToList(),
            FolderLayerIds = folderLayerIds.ToList(),
            HasMyAnnotations = layerPermission.HasFlag(ExportLayerPermission.Private),
            HasPublicAnnotations = layerPermission.HasFlag(ExportLayerPermission.Public),
            HasSharedAnnotations = layerPermission.HasFlag(ExportLayerPermission.Shared),
            IncludeAllRevisions = includeAllRevisions,
            IncludeAllFileTypes = !includeOnlyPdfs // inverted boolean because page is called only-pdf
        };
    }

    /// <summary>
    /// The subject is built from the archive file name and the body from the link URL; both are
    /// passed to the popover along with the raw URL and file name.
    /// </summary>
    private void SendShareLinkEmail(ExportArchiveResponse response)
    {
        var subject = string.Format(Localize("share_mailsubject"), response.FileName);
        var body = string.Format(Localize("download_mailfullsheetbody"), response.Url);

        // Show a popup for the user to select email app, and then continue.
        NavigationService.ChangePresentation(new ShowShareMessagePopoverViewModelHint(
            originatingView: null,
            subject: subject,
            message: body,
            url: response.Url,
            fileName: response.FileName
        ));
    }

    #endregion

    /// <summary>
    /// Back-navigation label, localized from the projects key.
    /// </summary>
    public string BackText => Localize("projects");

    public override void Close(string context = null)
    {
        // Side views are closed before the base class closes the view.
        CloseSideViews();
        base.Close(context);
    }
}
