using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    /// <summary>
    /// Bindet das übergegebenes Dokument mit diesem Service: Alle Layer des Projektes des Dokumentes werden im ViewModel geladen und angezeigt.<br/>
    /// Werden andere Servicemethoden aufgerufen, bevor BindDocument durchlaufen ist, ist das Verhalten gerade ungetestet und wird als Fehlverhalten gewertet. Plane dies also vorwärts auszuschliessen, wenn BindDoucment auf längere Zeit Laufzeit habe.
    /// </summary>
    /// <param name="document">das zu bindende Dokument.</param>
    /// <param name="preventSync">wenn true nicht versucht die Änderungen auf dem Dokument auf den Server hochzuladen.</param>
    /// <returns>Task für Awaits. Verwende awaits um sicher zu sein, dass BindDocument dieses Dokument vollständig verarbeitet hat.</returns>
    public async Task BindDocument(Document document, int page, DocumentViewerViewModel viewModel, CancellationToken token, bool isFirstLaunch, bool preventSync)
    {
        // Sync is skipped when the same document is rebound after first launch, or when the caller
        // forbids it; the old _document must still be unset at this point, so this runs before
        // _document is overwritten below.
        var skipSync = (_document?.Id == document.Id && !isFirstLaunch) || preventSync;
        Guid? preSelectLayerId = default;
        Guid? folderFilterLayerId = default;

        var hiddenLayerIds = await _documentSettingService.GetHiddenLayerIds(document.Id);

        if (skipSync)
        {
            // On a skipped sync the layer selection is carried over through ConnectedWithLayerId,
            // read from the current layers before they are replaced.
            preSelectLayerId = AllLayers.FirstOrDefault(x => x.IsSelected)?.Layer?.ConnectedWithLayerId;
        }

        LayerViewModel selectedLayer = AllLayers?.FirstOrDefault(l => l.IsSelected);
        // A selected folder layer only contributes its ConnectedWithFolderLayerId, which filters
        // the layers loaded for the new binding.
        if (selectedLayer is { IsFolderLayer: true })
        {
            folderFilterLayerId = selectedLayer.ConnectedWithFolderLayerId;
        }
        // The null check comes after the reads above, which touch only AllLayers, and before any
        // field of the service is changed.
        _ = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

        await SetupFiltersIfNeeded(document.ProjectId);

        _document = document;
        _page = page;

        Project project = await _projectService.GetSimpleProject(document.ProjectId);

        // A missing project falls back to the Viewer role and keeps the public default layer enabled.
        var projectRole = project?.ProjectRole ?? ProjectRole.Viewer;
        _projectRole = projectRole;
        _projectDisablePublicDefaultLayer = project?.DisablePublicDefaultLayer ?? false;

        SetSelectedMeasureGroup(null, false);

        // Also true when no account was recorded yet, so the first binding is treated as an
        // account change and no revision layer state is carried over.
        var accountChanged = _lastAccount?.IsSameServerAccount(_accountService.Account) != true;
        _lastAccount = _accountService.Account;

        WeakDocumentViewerViewModel = new WeakReference<DocumentViewerViewModel>(viewModel);
        DocumentViewerViewModel.LayersReady = false;

        if (Mode != EditionMode.Edition)
        {
            Mode = EditionMode.Edition;
        }

        UnselectAnnotationTools();

        DismissTextAccessory();

        // The previous page's default layers are carried over only for the same server account, so
        // the new page's defaults connect to the same layers; after an account change both
        // lookups are null.
        LayerViewModel lastSelectedLayerRevisionVm = accountChanged
            ? null
            : AllLayers.FirstOrDefault(l => l.IsOwner && l.IsPrivateDefault);

        LayerViewModel lastActiveRevisionLayerHoster = accountChanged
            ? null
            : AllLayers.FirstOrDefault(l => l.IsOwner && l.IsPublicDefault);

        //START warten
        await _updatingConnectedLayersSubject.IsValueFalse().Take(1);

        var projectId = document.ProjectId;

        // Started without awaiting so smart path layers load in parallel with the regular layers;
        // they are awaited only after the main layers are shown.
        var smartPathLayersForDocumentTask = GetSmartPathLayersForDocument(projectId, document.Id, token);

        var viewModels = await GetLayersForDocument(
            document, page, projectRole, skipSync, preSelectLayerId,
            folderFilterLayerId, hiddenLayerIds,
            lastSelectedLayerRevisionVm, lastActiveRevisionLayerHoster).ToArrayAsync();

        // Checked after the slow load so a cancelled binding never replaces the layers on screen.
        token.ThrowIfCancellationRequested();

        await _dispatcher.ExecuteOnMainThreadAsync(() =>
        {
            // With no layers the previous layers stay in place, tools are disabled and the method
            // still goes on to measure groups and smart paths.
            if (viewModels?.Any() != true)
            {
                SetAnnotationToolsEnabled(false);
                DocumentViewerViewModel.LayersReady = true;
                return;
            }

            if (AllLayers.Any())
            {
                AllLayers.Clear();
            }

            AddLayersToViewModel(viewModels);
            // The selection comes from the IsSelected flags set while the view models were built,
            // for example from preSelectLayerId.
            LayerViewModel firstLayerViewModel = AllLayers.Where(x => x.IsSelected).FirstOrDefault();
            SetSelectedLayer(firstLayerViewModel);

            SetAnnotationToolsEnabled(true);

            SetSelectedMeasureGroup(null, false);

            // LayersReady is set only after selection and tools are set up, so listeners see a
            // complete state.
            DocumentViewerViewModel.LayersReady = true;
        });
        token.ThrowIfCancellationRequested();

        // Measure groups are built off the main thread after the layers exist, because they depend
        // on the loaded layers.
        InitializeMeasureGroups(document);
        UpdateMeasureGroups();

        token.ThrowIfCancellationRequested();

        var smartPathLayerViewModels = await smartPathLayersForDocumentTask;

        await _dispatcher.ExecuteOnMainThreadAsync(() =>
        {
            AddSmartPathLayersToViewModel(smartPathLayerViewModels);
        });
    }

    public async Task<Annotation[]> RemoveGroup(Guid groupId)
    {
        // The selected count is cleared first so the UI no longer points at a group that is being
        // removed.
        if (SelectedCountViewModel?.AnnotationGroup?.Id == groupId)
        {
            SelectedCountViewModel = null;
        }

        // Count groups are searched before measure groups; an id found in both is removed only as
        // a count group.
        var countGroup = CountGroups.FirstOrDefault(g => g.Id == groupId);
        if (countGroup != null)
        {
            CountGroups.Remove(countGroup);
            return await RemoveAnnotationGroup(countGroup);
        }

        var measureGroup = FindMeasureGroup(groupId);
        if (measureGroup != null)
        {
            UnselectFocusedAnnotation();
            MeasureGroups.Remove(measureGroup);
            return await RemoveAnnotationGroup(measureGroup.AnnotationGroup);
        }

        // Null, not an empty array, means no group with this id was found.
        return null;
    }

    private void AddLayersToViewModel(IEnumerable<LayerViewModel> layers) => AllLayers.AddRange(layers);

    /// <summary>
    /// The given layer becomes the only selected one; null leaves none selected, and SelectedLayer
    /// then falls back to a default layer.
    /// </summary>
    private void SetSelectedLayer(LayerViewModel layer)
    {
        foreach (var l in AllLayers)
        {
            l.IsSelected = l == layer;
        }
    }

    /// <summary>
    /// Smart path layers of an earlier binding are replaced by the ones loaded for this one.
    /// </summary>
    private void AddSmartPathLayersToViewModel(IEnumerable<SmartPathLayerViewModel> layers)
    {
        var previous = AllLayers.OfType<SmartPathLayerViewModel>().ToArray();
        foreach (var layer in previous)
        {
            AllLayers.Remove(layer);
        }

        AllLayers.AddRange(layers);
    }

    private void SetAnnotationToolsEnabled(bool enabled)
    {
        if (!enabled)
        {
            UnselectAnnotationTools();
        }

        DocumentViewerViewModel?.RaisePropertyChanged(nameof(DocumentViewerViewModel.IsAnnotationToolsEnabled));
    }
}

public class GroupChangedArgs
{
    public Guid GroupId { get; set; }
    public int Delta { get; set; }
}
