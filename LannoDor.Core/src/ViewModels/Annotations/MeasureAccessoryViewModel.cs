/*
 * Backs a popup that edits the strokes of one measure annotation. Prepare finds the annotation by
 * id and copies each of its strokes into new stroke objects, which SaveAndClose later puts in
 * place of the measure's own strokes. Start subscribes to CloseAllPopups so this popup closes
 * along with the others, and Close unsubscribes and unselects the annotation. OK recalculates the
 * measure and its group, redraws it on the main thread and saves it without waiting.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.ViewModels.Annotations
{
    public class MeasureAccessoryViewModel : BaseViewModel
    {
        /// <summary>
        /// Accepts digits with at most one dot or comma and an optional trailing m, so "12,5m"
        /// matches; an empty string matches too.
        /// </summary>
        private const string MetricLengthMask = "^([0-9]*[.,]?[0-9]*[m]?)?$";
        private const string ImperialLengthMask = "^\\d*(\\s?\\d*\\/?\\d*)?\\s*(\\\"|”|\\'|`|’)?[-\\s]?\\d*(\\s\\d*\\/?\\d*)?(\\\"|”|\\'|`|’)?$";

        private readonly IAnnotationService _annotationService;
        private readonly IAnnotationManager _annotationManager;
        private MvxSubscriptionToken? _token;
        private List<MeasureStrokeViewModel> _strokes;
        private ICommand? _okCommand;
        public MeasureViewModel Measure { get; set; }
        /// <summary>
        /// Recomputed on every read, so it follows the current calibration unit.
        /// </summary>
        public string LengthMask => GetLengthMask();
        public List<MeasureStrokeViewModel> Strokes
        {
            get { return _strokes; }
            set { SetProperty(ref _strokes, value); }
        }
        public ICommand CancelCommand => CloseCommand;
        public ICommand OkCommand => _okCommand ??= new MvxCommand(SaveAndClose);

        public MeasureAccessoryViewModel(IAnnotationService annotationService,
            IAnnotationManager annotationManager)
        {
            _annotationService = annotationService;
            _annotationManager = annotationManager;
        }

        public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
        {
            var annotationId = parameter.Get("annotationId", a => a.SafeToGuid());
            var annotationModel = _annotationService.FindAnnotation(annotationId);
            Measure = annotationModel.Measure;
            Strokes = new List<MeasureStrokeViewModel>();
            Strokes.AddRange(Measure.Strokes.Select(s => new MeasureStrokeViewModel
            {
                Length = s.Length,
                LengthOverride = s.LengthOverride,
                Letter = s.Letter,
                MeasureViewModel = Measure,
            }));
        }

        public override void Start()
        {
            base.Start();

            // The token is kept so that Close can drop this subscription.
            _token = _messenger.Subscribe<CloseAllPopups>(m =>
            {
                Close(Context);
            });
        }

        public override void Close(string context)
        {
            _messenger.Unsubscribe<CloseAllPopups>(_token);
            _annotationService.UnselectAnnotation(Measure.Annotation);
            // The close context passed to the base is the annotation id, not the context given by
            // the caller.
            base.Close(Measure.Annotation.Id.ToString());
        }

        private string GetLengthMask()
        {
            return GetCurrentUnitType() == UnitType.Metric
                ? MetricLengthMask
                : ImperialLengthMask;
        }

        private UnitType GetCurrentUnitType()
        {
            // The service's unit wins; the measure's own unit is used only when the service
            // reports Unknown.
            var calibrationUnitType = _annotationService.CurrentCalibrationUnitType;
            if (calibrationUnitType == UnitType.Unknown)
            {
                calibrationUnitType = Measure.CalibrationUnitType;
            }
            return calibrationUnitType;
        }

        private void SaveAndClose()
        {
            // Clearing and then re-adding makes the measure's strokes take the edited list's order
            // and count.
            Measure.Strokes.Clear();
            foreach (var stroke in Strokes)
            {
                Measure.Strokes.Add(stroke);
            }
            // otherwise the calculated total will remain the same
            Measure.UpdateStrokes(false);

            // Group-level measured values depend on this measure, so they are refreshed after its
            // strokes change.
            Measure.Annotation.MeasureGroup?.UpdateAllMeasuredProperties();
            Dispatcher.ExecuteOnMainThreadAsync(() =>
                _annotationManager.Draw(Measure.Annotation.Id, Measure.Annotation.AnnotationManagerContextId, true), true);
            // The save task is not awaited, so the popup closes before it completes.
            _annotationService.AddOrUpdate(Measure.Annotation.ToAnnotation(), false).FireAndForget();

            CloseCommand.ExecuteIfPossible();
        }
    }
}
