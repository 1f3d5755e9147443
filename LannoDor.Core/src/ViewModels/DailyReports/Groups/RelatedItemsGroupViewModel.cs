/*
 * Groups the photos and documents sections of a daily report. Its two flags combine the matching
 * report properties each time they are read. Merged subscriptions re-raise a flag whenever either
 * of its two inputs changes, and the caller's composite disposable holds those subscriptions.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Groups
{
    public class RelatedItemsGroupViewModel : GroupViewModel
    {
        private readonly DailyReportViewModel _dailyReport;

        /// <summary>
        /// Visible only while neither photos nor documents has entries or a comment.
        /// </summary>
        public override bool IsNoneVisible => !_dailyReport.HasPhotosOrComment && !_dailyReport.HasDocumentsOrComment;

        /// <summary>
        /// Both sections must be marked as none, so one unmarked section makes this false.
        /// </summary>
        public override bool IsNone => _dailyReport.PhotosIsNone && _dailyReport.DocumentsIsNone;

        public RelatedItemsGroupViewModel(DailyReportViewModel dailyReport, CompositeDisposable subscriptions) : base(DailyReportGroup.RelatedItems)
        {
            _dailyReport = dailyReport;

            // Either presence property changing is enough to re-raise IsNoneVisible.
            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasPhotosOrComment)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasDocumentsOrComment))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNoneVisible))).DisposeWith(subscriptions);

            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.PhotosIsNone)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.DocumentsIsNone))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNone))).DisposeWith(subscriptions);
        }
    }
}
