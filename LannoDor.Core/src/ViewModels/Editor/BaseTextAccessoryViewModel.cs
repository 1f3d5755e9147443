/*
 * Base view model for a text accessory bound to the annotation in the service's
 * CurrentAnnotationInAccessory slot. The constructor either closes at once when that slot is
 * empty, or copies the annotation's orientation and first point into bindable properties, marks
 * the annotation as shown and registers itself as the service's TextAccessory. Init then prepares
 * TextInfo, and Start subscribes to CloseAllPopups. Close unselects and saves the annotation,
 * clears the slot and unsubscribes before closing with the annotation id as its result.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Editor;

public abstract class BaseTextAccessoryViewModel : BaseViewModel, ITextAccessoryViewModel
{
    protected readonly IAnnotationService _annotationService;
    private MvxSubscriptionToken? _token;
    private Point? _accessoryPosition;
    private AccessoryOrientation _accessoryOrientation;

    public BaseTextAccessoryViewModel(
        IAnnotationService annotationService,
        IAnnotationManager annotationManager)
    {
        _annotationService = annotationService;
        AnnotationManager = annotationManager;

        // With no annotation in the accessory the view model closes itself immediately, and Close
        // takes its null-annotation branch.
        if (_annotationService.CurrentAnnotationInAccessory is null)
        {
            Close();
        }
        else
        {
            AccessoryOrientation = Annotation.AccessoryOrientation;
            AccessoryPosition = new Point(Annotation.GetFirstPoint());
            _annotationService.CurrentAnnotationInAccessory.AccessoryShown = true;
            _annotationService.TextAccessory = this;
        }
    }

    public abstract void Refresh();

    public AnnotationViewModel? Annotation => _annotationService.CurrentAnnotationInAccessory;

    public Guid GetAnnotationId()
    {
        return Annotation!.Id;
    }

    public void Init()
    {
        InitAccessory();
    }

    public virtual void InitAccessory()
    {
        // A null TextInfo marks a new annotation, which receives an empty TextInfo here so
        // subclasses can fill it.
        IsNewAnnotation = Annotation!.TextInfo == null;
        if (IsNewAnnotation)
        {
            Annotation.TextInfo = new TextInfo();
        }
    }

    public bool IsNewAnnotation { get; set; } = true;

    public virtual void AccessoryClosed()
    {
    }

    /// <summary>
    /// A new command is built on each read of this property.
    /// </summary>
    public override ICommand CloseCommand => new MvxCommand(() =>
        _annotationService
            .DismissTextAccessory());

    public void Close()
    {
        // In the null-annotation path _token may still be null if Start has not run, so it is
        // checked before unsubscribing, and Context is passed instead of an annotation id.
        if (Annotation is null)
        {
            if (_token is not null)
            {
                _messenger.Unsubscribe<CloseAllPopups>(_token);
            }

            Close(Context);
            return;
        }

        AccessoryClosed();

        // The annotation is unselected and saved, without awaiting, before the slot is cleared;
        // Annotation reads from that slot, so clearing it first would lose the reference.
        _annotationService.UnselectAnnotations(new[] { Annotation! });
        _annotationService
            .AddOrUpdate(Annotation!.ToAnnotation())
            .FireAndForget();

        var annotationid = _annotationService.CurrentAnnotationInAccessory!.Id;
        _annotationService.CurrentAnnotationInAccessory = null;
        // This relies on Start having stored a subscription token before Close reaches this point.
        _messenger.Unsubscribe<CloseAllPopups>(_token!);

        Close(annotationid.ToString());
    }

    public override void Start()
    {
        base.Start();

        // The handler unsubscribes itself before closing, so a CloseAllPopups message closes the
        // accessory without the unselect and save that Close performs.
        _token = _messenger.Subscribe<CloseAllPopups>(_ =>
        {
            _messenger.Unsubscribe<CloseAllPopups>(_token!);
            Close(Context);
        });
    }

    public Point? AccessoryPosition
    {
        get => _accessoryPosition;
        set => SetProperty(ref _accessoryPosition, value);
    }

    public AccessoryOrientation AccessoryOrientation
    {
        get => _accessoryOrientation;
        set => SetProperty(ref _accessoryOrientation, value);
    }

    public IAnnotationManager AnnotationManager { get; }


    public void SetAccessoryPositionAndOrientation(
        Point accessoryPosition,
        AccessoryOrientation accessoryOrientation)
    {
        AccessoryPosition = accessoryPosition;
        AccessoryOrientation = accessoryOrientation;
    }
}
