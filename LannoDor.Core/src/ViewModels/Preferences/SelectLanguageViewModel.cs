/*
 * Lets the user pick the app language from a fixed list of English and French. Start fills
 * Languages and marks the entry that matches CurrentLanguage. LanguageSelected then switches
 * CurrentLanguage, updates the marks and localized text, sends the choice to the account and to
 * resource sync without waiting, and closes the screen.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class SelectLanguageViewModel : BaseViewModel
    {
        private readonly ResourceSyncService _resourceSyncService;

        private ObservableCollection<LanguageViewModel> _languages = new ObservableCollection<LanguageViewModel>();

        private ICommand _languageSelected;
        
        public SelectLanguageViewModel(ResourceSyncService resourceSyncService)
        {
            _resourceSyncService = resourceSyncService;
        }

        public override void Start()
        {
            InitLanguageList();
        }

        /// <summary>
        /// The list is cleared first so that calling Start again does not duplicate rows, which
        /// keeps it at exactly these two entries.
        /// </summary>
        private void InitLanguageList()
        {
            Languages.Clear();

            Languages.Add(new LanguageViewModel
            {
                Name = Localize("language_en"),
                TwoLettersLanguageCode = "en",
                AccessibilityIdentifier = "listItemLanguageEnglish",
                IsSelected = CurrentLanguage == "en",
            });

            Languages.Add(new LanguageViewModel
            {
                Name = Localize("language_fr"),
                TwoLettersLanguageCode = "fr",
                AccessibilityIdentifier = "listItemLanguageFrench",
                IsSelected = CurrentLanguage == "fr",
            });
        }

        public ObservableCollection<LanguageViewModel> Languages
        {
            get { return _languages; }
            set { SetProperty(ref _languages, value); }
        }

        /// <summary>
        /// The command is built on first read and cached in _languageSelected. Picking the language
        /// already in use only closes the screen, with no sync or account update.
        /// </summary>
        public ICommand LanguageSelected => _languageSelected ?? (_languageSelected = new MvxCommand<LanguageViewModel>((LanguageViewModel language) =>
        {
            bool languageChanged = CurrentLanguage != language.TwoLettersLanguageCode;

            if (!languageChanged)
            {
                Close(null);
                return;
            }

            CurrentLanguage = language.TwoLettersLanguageCode;

            // Each item raises its own IsSelected change so only the chosen code stays checked.
            // For example, switching from en to fr unchecks English and checks French.
            foreach (var languageViewModel in Languages)
            {
                languageViewModel.IsSelected = languageViewModel.TwoLettersLanguageCode == CurrentLanguage;
                languageViewModel.RaisePropertyChanged(nameof(languageViewModel.IsSelected));
            }

            // Raising TextSource makes bindings on it re-read their text in the new language.
            RaisePropertyChanged(() => TextSource);

            // If account is set, we update the remote account to match the selected language
            Account account = CurrentAccount;
            // Without a signed-in account, only the local language and the resources change.
            if (account != null)
            {
                // we dont wait (and dont want user to wait)
                AccountService.UpdateAccount(account.FirstName, account.LastName, language.TwoLettersLanguageCode, account.TimezoneId).FireAndForget();
            }

            // Resources for the new code are fetched in the background, and the screen closes
            // before this finishes.
            _resourceSyncService.SyncResources(language.TwoLettersLanguageCode).FireAndForget();

            Close(null);

            // With an account, navigation restarts at Home with the back stack cleared, so no
            // screen opened before the change stays on the stack.
            if (languageChanged && account != null)
            {
                this.ShowViewModelAndClearTop<HomeViewModel>();
                return;
            }
        }));
    }
}
