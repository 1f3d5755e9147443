/*
 * Exposes the observations section of a daily report as a group. IsNoneVisible and IsNone are read
 * from the report on each access. The constructor turns changes to the two underlying report
 * properties into change notifications for these flags, and the caller's composite disposable owns
 * those subscriptions.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Groups
{
    public class ObservationsGroupViewModel : GroupViewModel
    {
        private readonly DailyReportViewModel _dailyReport;

        /// <summary>
        /// Hidden once the report has observations or an observations comment.
        /// </summary>
        public override bool IsNoneVisible => !_dailyReport.HasObservationsOrComment;

        public override bool IsNone => _dailyReport.ObservationsIsNone;

        public ObservationsGroupViewModel(DailyReportViewModel dailyReport, CompositeDisposable subscriptions) : base(DailyReportGroup.Observations)
        {
            _dailyReport = dailyReport;

            dailyReport.ObservePropertyChanged(nameof(dailyReport.HasObservationsOrComment))
                       .Subscribe(_ => RaisePropertyChanged(nameof(IsNoneVisible))).DisposeWith(subscriptions);

            dailyReport.ObservePropertyChanged(nameof(dailyReport.ObservationsIsNone))
                       .Subscribe(_ => RaisePropertyChanged(nameof(IsNone))).DisposeWith(subscriptions);
        }
    }
}
