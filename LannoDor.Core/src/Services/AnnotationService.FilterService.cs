/*
 * Keeps two document-level annotation filters, "hide all" and "hide all except mine", as
 * selectable items in AnnotationFilters. It restores their selection from project settings and
 * turns them into visibility flags on layers and annotations. SetupFiltersIfNeeded builds the
 * items once and restores them. SetAnnotationDocumentFilters applies them: it sets layer
 * visibility first, then each annotation's IsHiddenByFilter, then redraws. Issue, takeoff and
 * workflow pin annotations go to their own filter services, which are reset together with these
 * filters, and the count of selected filters is pushed to observers through _nbFiltersSubject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Extensions;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer.Popovers;

namespace LannoDor.Core.Services;

public partial class AnnotationService
{
    /// <summary>
    /// True only when the hide-all item exists and is selected, so an empty filter list gives
    /// false.
    /// </summary>
    public bool AnnotationFilterHideAll => AnnotationFilters.Any(l => l.FilterType == DocumentAnnotationFilter.HideAllAnnotations && l.Selected);

    public bool AnnotationFilterHideAllExceptMine =>
        AnnotationFilters.Any(l =>
            l.FilterType == DocumentAnnotationFilter.HideAllExceptMine &&
            l.Selected);

    /// <summary>
    /// Resolves the language binder from the MvvmCross container on every call.
    /// </summary>
    private string Localize(string key)
    {
        return MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Localization.IMvxLanguageBinder>().GetText(key);
    }

    #region Data

    private async Task SetupFiltersIfNeeded(Guid projectId)
    {
        // A non-empty list means setup already ran, so current selections are kept;
        // ResetFiltersContext clears the list so the next call rebuilds it.
        if (AnnotationFilters.Any())
        {
            return;
        }

        var filters = new List<DocumentAnnotationFilterItemViewModel>
        {
            new()
            {
                FilterType = DocumentAnnotationFilter.HideAllAnnotations,
                Name = Localize("document_filter_hideall"),
                Selected = false
            },
            new()
            {
                FilterType = DocumentAnnotationFilter.HideAllExceptMine,
                Name = Localize("document_filter_hideallexceptmine"),
                Selected = false
            }
        };
        AnnotationFilters.Clear();
        AnnotationFilters.AddRange(filters);

        // Must run after AddRange, because RestoreAnnotationFilters only updates items already in
        // the list.
        await RestoreFilters(projectId);

        // Published after the restore so observers see saved selections, e.g. both saved as
        // selected gives a count of 2.
        UpdateNbFilters();

        var subscription = new CompositeDisposable();
        subscription.DisposeWith(_filterSubscription);
    }

    private void UpdateNbFilters()
    {
        // With the two items built here, the count ranges from 0 to 2.
        var nbFilters = AnnotationFilters.Count(f => f.Selected);
        _nbFiltersSubject.OnNext(nbFilters);
    }

    public IObservable<int> GetAndObserveNbAnnotationFilters() => _nbFiltersSubject;

    #endregion

    #region Restore & reset settings of filters

    /// <summary>
    /// Clears these filters, resets the three delegated filter services, then publishes a count of
    /// 0 because the list is now empty.
    /// </summary>
    private void ResetFiltersContext()
    {
        AnnotationFilters.Clear();
        _issuesFilterService.Value.ResetFiltersContext();
        _takeoffFilterService.Value.ResetFiltersContext();
        _workflowPinFilterService.Value.ResetFiltersContext();
        UpdateNbFilters();
    }

    public async Task RestoreFilters(Guid projectId)
    {
        var settings = await _projectService.GetSettings(projectId);
        var filters = settings.AnnotationFilterSettings;
        // Without saved filter settings, the freshly built items stay unselected.
        if (filters == null)
        {
            return;
        }

        RestoreAnnotationFilters(filters);
    }

    /// <summary>
    /// A filter item missing from the list is skipped without error.
    /// </summary>
    private void RestoreAnnotationFilters(AnnotationFilterSettings filters)
    {
        var hideAll = AnnotationFilters.FirstOrDefault(f => f.FilterType == DocumentAnnotationFilter.HideAllAnnotations);
        if (hideAll != null)
        {
            hideAll.Selected = filters.HideAll;
        }
        var hideAllExceptMine = AnnotationFilters.FirstOrDefault(f => f.FilterType == DocumentAnnotationFilter.HideAllExceptMine);
        if (hideAllExceptMine != null)
        {
            // If both flags were saved as true, except-mine stays selected but is disabled.
            hideAllExceptMine.Selected = filters.HideAllExceptMine;
            // As HideAllExceptMine has lower priority than HideAll
            hideAllExceptMine.Enabled = !filters.HideAll;
        }
    }

    /// <summary>
    /// Unselects whichever filter hides content for this user: HideAll in any case,
    /// HideAllExceptMine only when isOwner is false. HideAll takes precedence, so at most one
    /// filter is unselected per call.
    /// </summary>
    public void UnselectAnnotationFilterIfNeeded(bool isOwner)
    {
        var hideAll = AnnotationFilterHideAll;

        // Example: HideAll false, HideAllExceptMine true, isOwner true returns without change;
        // isOwner false clears except-mine.
        if (!hideAll && (!AnnotationFilterHideAllExceptMine || isOwner))
        {
            return;
        }

        var type = hideAll
            ? DocumentAnnotationFilter.HideAllAnnotations
            : DocumentAnnotationFilter.HideAllExceptMine;
        var filter = AnnotationFilters.FirstOrDefault(a => a.FilterType == type);
        if (filter != null)
        {
            filter.Selected = false;
        }

        // As HideAllExceptMine has lower priority than HideAll
        // => Enable if we unselect hide all
        if (type == DocumentAnnotationFilter.HideAllAnnotations)
        {
            var hideAllExceptMine = AnnotationFilters.FirstOrDefault(a => a.FilterType == DocumentAnnotationFilter.HideAllExceptMine);
            if (hideAllExceptMine != null)
            {
                hideAllExceptMine.Enabled = true;
            }
        }
        // Passes hideAll as refreshAllLayers, so leaving hide-all refreshes every layer, while
        // leaving except-mine updates only the default layers.
        SetAnnotationDocumentFilters(hideAll);
    }

    #endregion

    #region Filters on annotations

    /// <summary>
    /// Layers are filtered before annotations, then every annotation on AllLayers gets its hidden
    /// flag. A temporary call skips publishing the filter count.
    /// </summary>
    public void SetAnnotationDocumentFilters(bool refreshAllLayers, bool isTemporary = false)
    {
        if (AnnotationFilterHideAll)
        {
            // Tools are unselected while everything is hidden.
            UnselectAnnotationTools();
        }

        if (!isTemporary)
        {
            UpdateNbFilters();
        }

        FilterLayersForVisibility(refreshAllLayers);
        FilterAnnotationsForVisibility(AllLayers);
    }

    public void SetDocumentFilters(bool refreshAllLayers = true)
    {
        SetAnnotationDocumentFilters(refreshAllLayers);
    }

    /// <summary>
    /// Returns true when the annotation must be hidden. Valid issues, smart paths and closed PDF
    /// issues are decided by their own services, measures are never hidden, and all others are
    /// hidden only under HideAll; except-mine acts through layer visibility instead.
    /// </summary>
    private bool FilterAnnotationForVisibility(
        AnnotationViewModel annotation)
    {
        if (annotation.IsIssue && annotation.IsValid())
        {
            return _issuesFilterService.Value.FilterAnnotationForVisibility(annotation);
        }

        if (annotation is SmartPathAnnotationViewModel smartPath)
        {
            return _takeoffFilterService.Value.FilterAnnotationForVisibility(smartPath);
        }

        if (annotation.AnnotationType == AnnotationType.ClosedPDFIssue)
        {
            return _workflowPinFilterService.Value.FilterAnnotationForVisibility(annotation);
        }

        if (annotation.AnnotationType == AnnotationType.Measure)
        {
            // Measures are always visible whatever applied filter
            return false;
        }

        return AnnotationFilterHideAll;
    }

    private void FilterAnnotationsForVisibility(
        IEnumerable<LayerViewModel> layers)
    {
        foreach (var layer in layers)
        {
            foreach (var annotation in layer.Annotations)
            {
                annotation.IsHiddenByFilter = FilterAnnotationForVisibility(annotation);
            }
        }
        // One redraw of the "Main" context after all flags are set.
        _annotationManager.RedrawAll("Main");
    }

    bool FilterLayerForVisibility(
        LayerFull layer)
    {
        // Passes when except-mine is off or the layer's owner is the current account.
        return !AnnotationFilterHideAllExceptMine || layer.OwnerId == _accountService.Account.Id;
    }

    private void FilterLayersForVisibility(bool refreshAllLayers)
    {
        // Layers without a Layer entity are skipped; when refreshAllLayers is false, only private
        // or public default layers are updated.
        foreach (var layer in AllLayers.Where(l => l.Layer != null && (refreshAllLayers || (l.IsPrivateDefault || l.IsPublicDefault))))
        {
            layer.IsVisible = !AnnotationFilterHideAllExceptMine || layer.IsOwner;
        }
    }

    #endregion
}
