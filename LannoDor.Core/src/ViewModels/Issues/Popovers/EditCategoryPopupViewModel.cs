/*
 * Popup view model for editing an issue category. Init rebuilds the category from a serialized
 * string and stores an optional status, and both are exposed as bindable properties. OK closes
 * through Close with a null result, while Cancel closes through the navigation service.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.ViewModels.Issues.Popovers
{
    public class EditCategoryPopupViewModel : BaseViewModel
    {
        public const string StaticContext = "EditCategoryPopupViewModel";

        private IssueStatus _status;
        private IssueCategory _category;
        
        private IMvxCommand _okCommand;
        private IMvxCommand _cancelCommand;

        public override string Context { get; set; } = StaticContext;

        public void Init(string category, IssueStatus status = IssueStatus.None)
        {
            // The category arrives as a string, so it is deserialized here. When no status is
            // given, Status is None.
            Category = category.Deserialize<IssueCategory>();
            Status = status;
        }

        #region Properties

        public IssueStatus Status { get => _status; set => SetProperty(ref _status, value); }
        
        public IssueCategory Category 
        { 
            get => _category; 
            set => SetProperty(ref _category, value); 
        }

        #endregion

        #region Commands

        public IMvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxCommand(() =>
        {
            Close(null);
        }));


        public IMvxCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxCommand(() =>
        {
            NavigationService.Close(this);
        }));

        #endregion

    }
}
