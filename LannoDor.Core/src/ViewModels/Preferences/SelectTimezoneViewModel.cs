/*
 * Lets the signed-in user choose a timezone from the list returned by the resource service, and
 * defines TimezoneViewModel, the plain item each row binds to. Start loads the list in the
 * background and marks the entry whose Id equals the account's TimezoneId. TimezoneSelected then
 * updates the marks, sends the new timezone to the account service without waiting, and closes the
 * screen.
 */
using System.Collections.ObjectModel;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using System.Windows.Input;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using System.Collections.Generic;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class SelectTimezoneViewModel : BaseViewModel
    {
        private readonly IResourceService _resourceService;

        private ObservableCollection<TimezoneViewModel> _timezones = new ObservableCollection<TimezoneViewModel>();
        private ICommand _timezoneSelected;

        public SelectTimezoneViewModel(IResourceService resourceService)
        {
            _resourceService = resourceService;
        }

        public override void Start()
        {
            InitTimezoneList().FireAndForget();
        }

        /// <summary>
        /// Each entry reads CurrentAccount, so an account must be present. Clear runs only after
        /// the list arrives, so the old rows stay visible until then.
        /// </summary>
        private async Task InitTimezoneList()
        {
            List<Timezone> timezones = await _resourceService.GetTimezones();

            Timezones.Clear();

            foreach (Timezone timezone in timezones)
            {
                Timezones.Add(new TimezoneViewModel
                {
                    Id = timezone.Id,
                    DisplayName = timezone.DisplayName,
                    IsSelected = CurrentAccount.TimezoneId == timezone.Id
                });
            }
        }

        public ObservableCollection<TimezoneViewModel> Timezones
        {
            get { return _timezones; }
            set { SetProperty(ref _timezones, value); }
        }

        /// <summary>
        /// The command is built on first read and cached. Choosing the current timezone closes the
        /// screen without any update.
        /// </summary>
        public ICommand TimezoneSelected => _timezoneSelected ?? (_timezoneSelected = new MvxCommand<TimezoneViewModel>((TimezoneViewModel timezone) =>
        {
            if (CurrentAccount.TimezoneId == timezone.Id)
                NavigationService.Close(this);
            else
            {
                foreach (var timezoneViewModel in Timezones)
                {
                    timezoneViewModel.IsSelected = timezoneViewModel.Id == timezone.Id;
                    timezoneViewModel.RaisePropertyChanged(nameof(timezoneViewModel.IsSelected));
                }

                RaisePropertyChanged(() => TextSource);

                // Update localy + api request
                var account = CurrentAccount;
                // The account's names and the current language are kept, and only the timezone
                // changes. The request is not awaited, so the screen closes before it completes.
                AccountService.UpdateAccount(account.FirstName, account.LastName, CurrentLanguage, timezone.Id).FireAndForget();

                NavigationService.Close(this);
            }
        }));
    }

    /// <summary>
    /// Plain auto-properties that raise no change events themselves; the selection loop raises
    /// IsSelected explicitly after setting it.
    /// </summary>
    public class TimezoneViewModel : MvxViewModel
    {
        public Guid Id { get; set; }

        public string DisplayName { get; set; }

        public bool IsSelected { get; set; }

        public TimezoneViewModel()
        {
        }
    }
}
