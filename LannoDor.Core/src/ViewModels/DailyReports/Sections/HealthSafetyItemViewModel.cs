/*
 * Health and safety row whose title is the text of the selected suggestion, falling back to
 * DefaultTitle when nothing is selected. A subscription held in the caller's disposable bag
 * re-raises Title whenever the selection changes.
 */
using System;
using System.Reactive.Disposables;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Client.Entities.DailyReport;

namespace LannoDor.Core.ViewModels.DailyReports.Sections
{
    public class HealthSafetyItemViewModel : SectionItemViewModel<HealthSafetyViewModel>
    {
        public override string Title => GetTitle();

        public SuggestionsViewModel TitleDataContext { get; } = new SuggestionsViewModel();

        public HealthSafetyItemViewModel(HealthSafetyViewModel entity, CompositeDisposable subscriptions)
            : base(DailyReportSection.HealthSafety, entity)
        {
            // Both arguments are required, and the check runs before any subscription is made.
            if (entity is null || subscriptions is null)
                throw new ArgumentNullException();

            TitleDataContext
                .ObservePropertyChanged(nameof(TitleDataContext.SelectedSuggestion))
                .Subscribe(_ => RaisePropertyChanged(nameof(Title)).FireAndForget())
                .DisposeWith(subscriptions);
        }

        string GetTitle() => TitleDataContext.SelectedSuggestion == null ? DefaultTitle : TitleDataContext.SelectedSuggestion.Text;
    }
}
