/*
 * Holds one string for a modal: Prepare takes the "text" entry from the navigation parameter and
 * stores it in SelectedText, which only this class can set.
 */
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Workflows.Modals
{
    public class ReferenceNumberViewModel : BaseViewModel
    {
        private string _selectedText;
        public string SelectedText
        {
            get => _selectedText;
            private set => SetProperty(ref _selectedText, value);
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            base.Prepare(parameter);

            SelectedText = parameter.Get("text");
        }
    }
}
