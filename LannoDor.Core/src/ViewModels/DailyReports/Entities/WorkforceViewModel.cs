/*
 * Edit model for one workforce line of a daily report: it copies count, hours and notes from a
 * DailyReportWorkforce, lets the view pick a workforce and activity, and writes everything back
 * into that same object in ToDailyReportWorkforce. Changing count or hours re-announces the hour
 * totals and publishes a RefreshReportMessage for the Workforce section so the report can
 * recompute. HasChanges compares current values with the wrapped record, which stays untouched
 * until write-back.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.DailyReports;
using LannoDor.Core.ViewModelsContext;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.DailyReports.Entities
{
    public class WorkforceViewModel : MvxNotifyPropertyChanged, IBaseReportItem, IKeyObject
    {
        private bool _isReadOnly;
        private ProjectWorkforce _projectWorkforce;
        private ProjectActivity? _projectActivity;
        private double _quantity;
        private double _duration;
        private string _notes;
        /// <summary>
        /// Resolved from the IoC container when the object is built, before the constructor body
        /// runs, so the container must already be set up.
        /// </summary>
        private readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        private readonly DailyReportWorkforce _source;

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        public ProjectWorkforce ProjectWorkforce
        {
            get => _projectWorkforce;
            set
            {
                // Name and Title derive from the workforce, so they are re-raised only when the
                // reference actually changes.
                if (SetProperty(ref _projectWorkforce, value))
                {
                    RaisePropertyChanged("Name").FireAndForget();
                    RaisePropertyChanged("Title").FireAndForget();
                }
            }
        }

        /// <summary>
        /// Until a workforce object is assigned, the id stored in the source is reported.
        /// </summary>
        public Guid ProjecWorkforceId => ProjectWorkforce?.Id ?? _source.ProjectWorkforceId;

        public string Name => ProjectWorkforce?.Name;

        public ProjectActivity? ProjectActivity
        {
            get => _projectActivity;
            set
            {
                if (SetProperty(ref _projectActivity, value))
                {
                    RaisePropertyChanged("Activity").FireAndForget();
                    RaisePropertyChanged("MultilineText").FireAndForget();
                }
            }
        }

        public Guid? ProjectActivityId => ProjectActivity?.Id ?? _source.ProjectActivityId;
        public string Activity => ProjectActivity?.Name;

        public double Quantity
        {
            get => _quantity;
            set
            {
                // SetProperty returns false for an equal value, so repeating the same number
                // neither recalculates nor publishes.
                if (SetProperty(ref _quantity, value))
                {
                    RefreshHours().FireAndForget();
                }
            }
        }

        public double Duration
        {
            get => _duration;
            set
            {
                if (SetProperty(ref _duration, value))
                {
                    RefreshHours().FireAndForget();
                }
            }
        }

        /// <summary>
        /// For example 3 workers for 8 hours gives 24, shown as "24h (3 x 8h)".
        /// </summary>
        public double TotalHours => Quantity * Duration;
        public string TotalHoursStr => $"{TotalHours}h ({Quantity} x {Duration}h)";

        public string Notes
        {
            get => _notes;
            set
            {
                // The result of Truncate(2000) is stored, not the raw input.
                var truncatedValue = value.Truncate(2000);
                if (SetProperty(ref _notes, truncatedValue))
                {
                    RaisePropertyChanged(nameof(HasNotes));
                }
                else
                {
                    // When the stored text is unchanged but differs from what was typed, Notes is
                    // re-raised so the bound view is pushed back to the stored value.
                    if (_notes != value)
                        RaisePropertyChanged(nameof(Notes));
                }
            }
        }


        public string Title => Name;
        public string MultilineText => Activity;
        public Guid Id => _source.Id;
        public bool HasNotes => !string.IsNullOrEmpty(Notes);
        public bool HasChanges => InnerHasChanges();

        public WorkforceViewModel(DailyReportWorkforce source)
        {
            _source = source ?? throw new ArgumentNullException();
            // These go through the setters; a non-zero count or hours differs from the field
            // default 0, so construction itself can publish a refresh message.
            Quantity = source.Number;
            Duration = source.Hours;
            Notes = source.Notes;
        }

        private bool InnerHasChanges()
        {
            // An unassigned workforce counts as Guid.Empty, so a source with a workforce id
            // reports changes until the selection objects are set.
            return (ProjectWorkforce?.Id ?? Guid.Empty) != _source.ProjectWorkforceId ||
                   ProjectActivity?.Id != _source.ProjectActivityId ||
                   Quantity != _source.Number ||
                   Duration != _source.Hours ||
                   Notes != _source.Notes;
        }

        public DailyReportWorkforce ToDailyReportWorkforce()
        {
            // Mutates and returns the wrapped instance, after which HasChanges is false for the
            // same values.
            _source.ProjectWorkforceId = ProjectWorkforce?.Id ?? Guid.Empty;
            _source.ProjectActivityId = ProjectActivity?.Id;
            _source.Number = Quantity;
            _source.Hours = Duration;
            _source.Notes = Notes;
            return _source;
        }

        private async Task RefreshHours()
        {
            // Both notifications are awaited before publishing, while the setters start this
            // without waiting.
            await RaisePropertyChanged("TotalHours");
            await RaisePropertyChanged("TotalHoursStr");
            _messenger.Publish(new RefreshReportMessage(this) { Section = DailyReportSection.Workforce });
        }
    }
}
