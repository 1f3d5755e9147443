/*
 * Item view model for one observation whose displayed title follows the picked title suggestion,
 * falling back to DefaultTitle when nothing is picked.
 */
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class ObservationsItemViewModel : SectionItemViewModel<ObservationViewModel>
{
    public override string Title => GetTitle();
    public SuggestionsViewModel TitleDataContext { get; } = new();

    public ObservationsItemViewModel(ObservationViewModel entity, CompositeDisposable subscriptions)
        : base(DailyReportSection.Observations, entity)
    {
        // The base constructor has already stored the entity by the time this check runs.
        if (entity == null || subscriptions == null)
            throw new ArgumentNullException();

        // Raises Title on each change of SelectedSuggestion; the subscription ends when the passed
        // disposable is disposed.
        TitleDataContext.ObservePropertyChanged(nameof(SuggestionsViewModel.SelectedSuggestion))
            .Subscribe(_ => RaisePropertyChanged(nameof(Title)).FireAndForget())
            .DisposeWith(subscriptions);
    }

    private string GetTitle() =>
        TitleDataContext.SelectedSuggestion == null
            ? DefaultTitle
            : TitleDataContext.SelectedSuggestion.Text;
}
