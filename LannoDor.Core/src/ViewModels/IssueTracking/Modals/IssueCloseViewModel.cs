/*
 * Backs a modal that asks why an issue is being closed, offering one selectable item per
 * CloseReasonOptions value and a free-text field for Other. The constructor merges every item's
 * selection stream, so selecting one clears the rest, and each change refreshes the Other field's
 * visibility and Done's can-execute. Done closes with the localized reason, plus the typed text
 * for Other, and Cancel closes with null.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Models.Navigation;
using LannoDor.Core.Converters;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Models;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueCloseViewModel : BaseViewModel<IssueModel, string>
{
    public ObservableList<SelectableCloseReasonViewModel> CloseReasons { get; } = new ObservableList<SelectableCloseReasonViewModel>(Enum.GetValues(typeof(CloseReasonOptions))
        .Cast<CloseReasonOptions>()
        .Select(x => new SelectableCloseReasonViewModel(x, false)));

    private string _otherReason;
    /// <summary>
    /// True when a reason is picked and, for Other, text is given; Other with empty text is
    /// invalid.
    /// </summary>
    private bool IsValid => SelectedReason.HasValue && (SelectedReason != CloseReasonOptions.Other || (SelectedReason == CloseReasonOptions.Other && !string.IsNullOrEmpty(OtherReason)));

    public bool OtherReasonVisible => SelectedReason == CloseReasonOptions.Other;

    private ICommand _itemSelected;

    public IssueCloseViewModel()
    {
        this.SubscribeWithPersistence(CloseReasons
                .Select(x => x.IsSelected()).Merge(),
            (selectedItem) =>
            {
                if (selectedItem.Selected)
                {
                    foreach (var item in CloseReasons)
                    {
                        // This runs only when the emitted item became selected; a deselection
                        // leaves the others alone, so no item may be selected.
                        item.Selected = item == selectedItem;
                    }
                }

                RaisePropertyChanged(nameof(OtherReasonVisible));
                RaisePropertyChanged(nameof(IsValid));
                DoneCommand?.RaiseCanExecuteChanged();
            });
    }

    /// <summary>
    /// A tap toggles the item between ThreeState.Three and ThreeState.One, and the merged selection
    /// stream in the constructor reacts to that change.
    /// </summary>
    public ICommand ItemSelected => _itemSelected ?? (_itemSelected = new MvvmCross.Commands.MvxCommand<SelectableCloseReasonViewModel>(item =>
        item.SelectionState = item.SelectionState == ThreeState.Three
            ? ThreeState.One
            : ThreeState.Three));

    public ICommand CancelCommand { get; private set; }

    public ICommand DoneCommand { get; private set; }

    private CloseReasonOptions? SelectedReason => CloseReasons?.FirstOrDefault(x => x.Selected)?.Reason;

    public string OtherReason
    {
        get { return _otherReason; }
        set
        {
            if (SetProperty(ref _otherReason, value))
            {
                DoneCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        DoneCommand = CommandFactory.CreateAsyncCommand(Done, () => IsValid);

        CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
    }

    private async Task Done()
    {
        var localConverter = new LocalizedEnumStringConverter()
                       .Convert(SelectedReason, typeof(string), null, new System.Globalization.CultureInfo(CurrentLanguage)) as string;
        var reason = localConverter;
        if (SelectedReason == CloseReasonOptions.Other)
        {
            // For Other the result reads as the localized reason, then ": ", then the typed text.
            reason += ": " + OtherReason;
        }

        await Close(reason);
    }

    private Task Cancel()
    {
        return Close(null);
    }
}
