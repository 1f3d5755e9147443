/*
 * Combines the health-and-safety, visitor and delivery sections of a daily report into one events
 * group. Both "none" flags are computed from the daily report each time they are read. The
 * constructor subscribes to the six report properties behind them, so a change in any one of them
 * re-raises the matching combined flag. The subscriptions are added to the caller's composite
 * disposable, and disposing that collection stops the forwarding.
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
    public class EventsGroupViewModel : GroupViewModel
    {
        private readonly DailyReportViewModel _dailyReport;

        /// <summary>
        /// Shown only while none of the three sections has entries or a comment.
        /// </summary>
        public override bool IsNoneVisible => !_dailyReport.HasHealthSafetyOrComment && !_dailyReport.HasVisitorsOrComment && !_dailyReport.HasDeliveryOrComment;
        /// <summary>
        /// True only when all three sections are marked as none.
        /// </summary>
        public override bool IsNone => _dailyReport.HealthSafetyIsNone && _dailyReport.VisitorsIsNone && _dailyReport.DeliveryIsNone;

        /// <summary>
        /// Shipment is the flag for the delivery section that the other members read through the
        /// Delivery properties.
        /// </summary>
        public static DailyReportSection AllSections => DailyReportSection.HealthSafetyEvent | DailyReportSection.Visitors | DailyReportSection.Shipment;

        public EventsGroupViewModel(DailyReportViewModel dailyReport, CompositeDisposable subscriptions, DailyReportSection sections) : base(DailyReportGroup.Events)
        {
            _dailyReport = dailyReport;

            Sections = AllSections.IntersectFlags(sections);

            // These computed overrides have no backing field to notify from, so a change to any of
            // the three presence properties raises IsNoneVisible here.
            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasHealthSafetyOrComment)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasVisitorsOrComment)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HasDeliveryOrComment))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNoneVisible))).DisposeWith(subscriptions);

            // In the same way, a change to any of the three "none" markers raises IsNone.
            Observable.Merge(
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.HealthSafetyIsNone)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.VisitorsIsNone)),
                              dailyReport.ObservePropertyChanged(nameof(dailyReport.DeliveryIsNone))
                          )
                   .Subscribe(_ => RaisePropertyChanged(nameof(IsNone))).DisposeWith(subscriptions);
        }
    }
}
