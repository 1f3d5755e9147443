/*
 * Line-style popover for the viewer: it offers Solid, Dotted and Dashed and shows the viewer's
 * current style. On a pick it sets that style on the viewer and runs the viewer's
 * ToggleSelectLineStyle command.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectLineStyleViewModel : BaseViewModel, IHasCallingViewModel<BaseViewerViewModel>
{
    public static string StaticContext = "SelectLineStyleViewModel";

    private BaseViewerViewModel? _callingViewModel;
    private ICommand? _lineStyleSelected;

    public override string Context => StaticContext;

    public LineStyle[] LineStyles { get; } =
    [
            LineStyle.Solid,
            LineStyle.Dotted,
            LineStyle.Dashed
    ];

    public BaseViewerViewModel? CallingViewModel
    {
        get => _callingViewModel;
        // Attaching a caller changes where SelectedLineStyle comes from, so a change notification
        // for it is raised on every assignment.
        set
        {
            _callingViewModel = value;
            RaisePropertyChanged(nameof(SelectedLineStyle));
        }
    }
    /// <summary>
    /// Falls back to Solid until a caller is attached.
    /// </summary>
    public LineStyle SelectedLineStyle => CallingViewModel?.CurrentLineStyle ?? LineStyle.Solid;

    public ICommand LineStyleSelected => _lineStyleSelected ??= new MvxCommand<LineStyle>(lineStyle =>
    {
        CallingViewModel!.SetSelectedLineStyle(lineStyle);
        CallingViewModel.ToggleSelectLineStyle.Execute();
    });

    /// <summary>
    /// The pick command assumes a caller is attached, but this hidden notice is skipped when none
    /// is.
    /// </summary>
    public override void ViewDisappearing()
    {
        base.ViewDisappearing();
        CallingViewModel?.SetSelectLineStyleViewHidden();
    }
}
