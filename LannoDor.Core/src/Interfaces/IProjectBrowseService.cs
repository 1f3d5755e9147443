/*
 * Declares the browsing state for a project. Callers can switch between files, favorites and
 * offline contexts, and each switch takes a CancellationToken first. Observables report context
 * info and name, loading and loaded events, the removed folder, search queries, selection and the
 * active filter count. Items, versions, tags and annotations are handed out as
 * ObservableCollection, and favorites and offline items as ObservableList. Selected versions, tags
 * and annotations come back as plain lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IProjectBrowseService
    {
        Task ReloadCurrentContext();
        void ResetContext();
        /// <summary>
        /// updateContent defaults to true.
        /// </summary>
        Task ChangeToFilesContext(CancellationToken ct, Guid projectId, Guid? folderId, bool updateContent = true);
        /// <summary>
        /// favoriteId and folderId both default to null.
        /// </summary>
        Task ChangeToFavoritesContext(CancellationToken ct, Guid projectId, Guid? favoriteId = null, Guid? folderId = null);
        Task ChangeToOfflineContext(CancellationToken ct, Guid projectId);
        IObservable<ContextInfo> GetAndObserveCurrentContextInfo();
        IObservable<string> GetAndObserveCurrentContextName();
        IObservable<bool> GetAndObserveMultiSelectionActivated();
        /// <summary>
        /// Returns a nullable id, so callers must handle the case where no project is set.
        /// </summary>
        Guid? GetCurrentProjectId();
        Context GetCurrentContext();
        IObservable<Context> GetAndObserveContextLoaded();
        IObservable<Context> GetAndObserveContextLoading();
        IObservable<Guid> GetAndObserveCurrentFolderRemoved();
        IObservable<string> GetAndObserveSearchQuery();
        /// <summary>
        /// A synchronous value, next to the observable form above.
        /// </summary>
        string GetSearchQuery();
        IObservable<string> GetAndObserveFavoritesSearchQuery();
        IObservable<bool> GetAndObserveAnyItemSelected();
        Task UpdateFavoritesSearchQuery(CancellationToken ct, string value);
        Task SetMultiSelectionActivated(bool value);
        /// <summary>
        /// Toggles selection and returns a bool.
        /// </summary>
        Task<bool> ToggleSelectUnselectAll();
        Task UpdateContextInfo();
        bool HasMyAnnotations { get; }
        bool HasPublicAnnotations { get; }
        bool HasSharedAnnotations { get; }
        ObservableCollection<SelectableDownloadableItemViewModel> GetObservableItems();
        ObservableCollection<SelectableVersionItemViewModel> GetObservableVersions();
        ObservableCollection<SelectableTagItemViewModel> GetObservableTags();
        ObservableCollection<SelectableAnnotationItemViewModel> GetObservableAnnotations();
        IObservable<int> GetAndObserveActiveFiltersCount();
        void ClearFilters();
        /// <summary>
        /// Returns a plain IList snapshot, not an observable collection.
        /// </summary>
        IList<SelectableVersionItemViewModel> GetSelectedVersions();
        IList<SelectableTagItemViewModel> GetSelectedTags();
        IList<SelectableAnnotationItemViewModel> GetSelectedAnnotations();
        Task<IList<DocumentItemViewModel>> GetRecentlyViewed(Guid projectId);
        ObservableList<FavoriteItemViewModel> GetObservableFavorites();
        ObservableList<SelectableOfflineItemViewModel> GetObservableOfflineItems();
        /// <summary>
        /// searchSettings defaults to null and forceSearch to false. The call is asynchronous and
        /// cancellable, while ResetSearchQuery below is synchronous.
        /// </summary>
        Task UpdateSearchQuery(CancellationToken ct, string value, SearchLocationSettings searchSettings = null, bool forceSearch = false);
        void ResetSearchQuery();
    }
}
