/*
 * Groups the workforce and equipment sections of a daily report. The section set is narrowed from
 * the caller's flags against this group's two sections. The two flags are computed from the report
 * on each read. Merged subscriptions on the four underlying properties re-raise them, and the
 * caller's composite disposable owns those subscriptions.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Extensions;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Groups
{
    public class ResourcesGroupViewModel : GroupViewModel
    {
        private readonly DailyReportViewModel _dailyReport;

        /// <summary>
        /// Visible only while neither workforce nor equipment has entries or a comment.
        /// </summary>
        public override bool IsNoneVisible => !_dailyReport.HasWorkforceOrComment && !_dailyReport.HasEquipmentOrComment;

        /// <summary>
        /// True only when both sections are marked as none.
        /// </summary>
        public override bool IsNone => _dailyReport.WorkforceIsNone && _dailyReport.EquipmentIsNone;

        /// <summary>
        /// The full set of sections that can belong to this group.
        /// </summary>
        public static DailyReportSection AllSections => DailyReportSection.Workforce | DailyReportSection.Equipment;

        public ResourcesGroupViewModel(DailyReportViewModel dailyReport, CompositeDisposable subscriptions, DailyReportSection sections) : base(DailyReportGroup.Resources)
        {
            _dailyReport = dailyReport;

            Sections = AllSections.IntersectFlags(sections);

            // Either presence property changing re-raises IsNoneVisible, and the next block does
            // the same for IsNone.
            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasWorkforceOrComment)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasEquipmentOrComment))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNoneVisible))).DisposeWith(subscriptions);

            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.WorkforceIsNone)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.EquipmentIsNone))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNone))).DisposeWith(subscriptions);
        }
    }
}
