/*
 * Holds the notes text from the "text" navigation parameter for display in a popover.
 */
using Models.Navigation;

namespace LannoDor.Core.ViewModels.DailyReports.Popovers;

public class NotesViewModel : BaseViewModel
{
    public string Notes { get; private set; }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        Notes = parameter.Get("text");
    }
}
