/*
 * Drives the list of potential smart links for a DocumentViewerViewModel and exposes that caller's
 * hyperlink list directly instead of holding its own. Selecting an item hands it back to the
 * caller for zooming and editing. DeleteAll removes every listed item after a connectivity check
 * and a confirmation prompt. CallingViewModel must be assigned before the list or either command
 * is used, because both read through it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.ViewModels.Viewer;

public class ManageSmartLinksViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
{
    public static string StaticContext = "ManageSmartLinksViewModel";

    private readonly IAsyncAlert _asyncAlert;
    private readonly ISmartlinkService _smartlinkSyncService;
    private DocumentViewerViewModel _callingViewModel;
    private ICommand _hyperlinkSelected;
    private ICommand _deleteAll;

    public override string Context => StaticContext;

    public ManageSmartLinksViewModel(
        IAsyncAlert asyncAlert,
        ISmartlinkService smartlinkSyncService)
    {
        _asyncAlert = asyncAlert;
        _smartlinkSyncService = smartlinkSyncService;
    }

    public string Title => Localize("invalid_smartlinks");

    public DocumentViewerViewModel CallingViewModel
    {
        set
        {
            _callingViewModel = value;
            // The list is read through the calling view model, so bindings must re-read it
            // whenever a new caller is assigned.
            RaisePropertyChanged(() => PotentialHyperlinkViewModels);
        }
        get => _callingViewModel;
    }

    public ObservableList<HyperlinkViewModel> PotentialHyperlinkViewModels => CallingViewModel.PotentialHyperlinkViewModels;

    public ICommand HyperlinkSelected => _hyperlinkSelected ?? (_hyperlinkSelected = new MvxAsyncCommand<HyperlinkViewModel>(async item =>
        {
            // The item is unhidden first so it is visible when the viewer zooms to it. The edit
            // command then runs after a 100 ms pause instead of right away.
            item.Hidden = false;
            CallingViewModel.ZoomOnHyperlink(item);
            await Task.Delay(TimeSpan.FromMilliseconds(100));
            CallingViewModel.EditSmartLink.Execute(item);
        }));

    public ICommand DeleteAll => _deleteAll ?? (_deleteAll = new MvxAsyncCommand(async () =>
    {
        if (!IsConnected)
        {
            _asyncAlert.ShowSystem(Localize("error"), Localize("edit_hyperlink_no_connection"), Localize("ok")).FireAndForget();
            return;
        }

        var shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_smartlinks"), Localize("delete_smartlinks_confirmation"), Localize("yes"), Localize("no"));
        if (!shouldContinue) return;

        try
        {
            // ToList takes a copy before the shared list is cleared on the next line, so the
            // deletion still receives every item. The call is not awaited.
            _smartlinkSyncService.DeleteSmartlinks(CallingViewModel.DocumentItemViewModel.Document.Id, CallingViewModel.PotentialHyperlinkViewModels.ToList()).FireAndForget();
            PotentialHyperlinkViewModels.Clear();
            CallingViewModel.TogglePotentialSmartLinks.Execute();
        }
        catch (Exception)
        {
            _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_delete_smartlinks"), Localize("ok")).FireAndForget();
        }
    }));

    public override void ViewClosed()
    {
        base.ViewClosed();
        // The null-conditional check runs the toggle only when a caller is set and reports the
        // potential-links view as open.
        if (CallingViewModel?.PotentialSmartLinksViewOpened == true)
        {
            CallingViewModel.ToggleSelectSmartLinkOption.ExecuteIfPossible();
        }
    }
}
