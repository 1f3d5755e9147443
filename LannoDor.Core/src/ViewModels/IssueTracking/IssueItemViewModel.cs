/*
 * Wraps an IssueModel as a selectable list item and exposes display-ready values drawn from it.
 * Setting IssueDetails raises change notifications for every derived property. It also subscribes
 * to the model's own changes and re-raises them under the derived names, so bindings stay current.
 * The two commands either publish a message to open the issue's document or show its description
 * in an alert.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages.Issues;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssueItemViewModel : SelectableItemViewModel
    {
        /// <summary>
        /// Holds one subscription at a time. Assigning a new one disposes the previous one, so a
        /// replaced model stops raising events for this item.
        /// </summary>
        private readonly SerialDisposable _subscription = new SerialDisposable();
        private IssueModel _issueDetails;
        public IssueModel IssueDetails
        {
            get => _issueDetails;
            set
            {
                SetProperty(ref _issueDetails, value);
                // The value must be non-null, because its changes are observed at once.
                _subscription.Disposable = _issueDetails.ObservePropertyChanged()
                    .Do(name =>
                    {
                        // Maps model property names to the derived properties that depend on them.
                        // Other names are ignored.
                        if (name == nameof(IssueModel.UserStatus))
                        {
                            RaisePropertyChanged(nameof(Status));
                        }
                        else if (name == nameof(IssueModel.DueDate))
                        {
                            RaisePropertyChanged(nameof(DueDate));
                        }
                        else if (name == nameof(IssueModel.HasAssignee)
                                 || name == nameof(IssueModel.IsAssignee)
                                 || name == nameof(IssueModel.IsOwner))
                        {
                            RaisePropertyChanged(nameof(HideAssignee));
                        }
                        else if (name == nameof(IssueModel.CreatedOn)
                                 || name == nameof(IssueModel.CreatedBy))
                        {
                            RaisePropertyChanged(nameof(CreationDateFormatted));
                        }
                    }).LogException().Subscribe();

                // The whole model changed, so every derived value is announced once here.
                RaisePropertyChanged(() => DueDate);
                RaisePropertyChanged(() => DocumentTitle);
                RaisePropertyChanged(() => Status);
                RaisePropertyChanged(() => HideAssignee);
                RaisePropertyChanged(() => CreationDateFormatted);
            }
        }
        public int Number => IssueDetails.Number;
        /// <summary>
        /// A missing due date becomes MaxValue, so it compares later than any real date.
        /// </summary>
        public DateTimeOffset DueDate => IssueDetails.DueDate ?? DateTimeOffset.MaxValue;
        /// <summary>
        /// A missing date formats as default(DateTimeOffset), using the short "g" date/time pattern
        /// of the culture named by CurrentLanguage.
        /// </summary>
        public string CreationDateFormatted => IssueDetails.CreatedOnInProjectTimezone.GetValueOrDefault()
            .ToString("g", new CultureInfo(CurrentLanguage));
        public IssueStatus Status => IssueDetails.UserStatus;
        /// <summary>
        /// Hidden when nobody is assigned, or when the current user is both assignee and owner. An
        /// owner who is not the assignee still sees it.
        /// </summary>
        public bool HideAssignee => !IssueDetails.HasAssignee || (IssueDetails.IsAssignee && IssueDetails.IsOwner);
        public string DocumentTitle => IssueDetails.Document?.Name ?? "- -";

        public ICommand NavigateToDocumentCommand { get; private set; }
        public ICommand ShowDescriptionCommand { get; private set; }

        public IssueItemViewModel(IssueModel issue)
        {
            ShouldAlwaysRaiseInpcOnUserInterfaceThread(true);
            IssueDetails = issue;
        }

        /// <summary>
        /// Releases the current model subscription when the item is collected.
        /// </summary>
        ~IssueItemViewModel()
        {
            _subscription.Dispose();
        }

        protected override void InitCommands()
        {
            base.InitCommands();
            // Enabled only when the issue has a document or a non-blank description.
            NavigateToDocumentCommand = CommandFactory.CreateCommand(NavigateToDocument, () => IssueDetails.Document != null);
            ShowDescriptionCommand = CommandFactory.CreateCommand(ShowDescription, () => !string.IsNullOrWhiteSpace(IssueDetails.Description));
        }

        public IObservable<Unit> UserStatusChanged()
        {
            // The handler attaches to whichever model IssueDetails holds at the moment of
            // subscribing. Only UserStatus changes pass, each as a Unit.
            return Observable
                .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => IssueDetails.PropertyChanged += h, h => IssueDetails.PropertyChanged -= h)
                .Where(arg => arg.EventArgs.PropertyName == nameof(IssueModel.UserStatus))
                .SelectUnit();
        }

        private void NavigateToDocument()
        {
            // Sends this item through the messenger. Opening the document is left to whoever
            // subscribes to the message.
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new IssueOpenDocumentMessage(this));
        }

        private void ShowDescription()
        {
            Mvx.IoCProvider.Resolve<IAsyncAlert>().ShowText(IssueDetails.Description, () =>
            {
                // We intentionally don't do here anything to close the alert
            });
        }
    }
}
