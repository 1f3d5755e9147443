/*
 * Presentation hints that show view model T in a popover. They carry the originating view, a
 * context name, an optional view model context and a request for T. The calling view model and an
 * optional workflow service are held only through weak references. Their getters therefore return
 * null once those objects have been garbage-collected.
 */
using MvvmCross.ViewModels;
using LannoDor.Core.Services;
using System;
using System.Collections.Generic;

namespace LannoDor.Core.PresentationHints;

public abstract class ShowPopoverViewModelHint : MvxPresentationHint
{
    protected ShowPopoverViewModelHint() : base()
    {
    }

    public object OriginatingView { get; protected set; }
    public string Context { get; protected set; }
    public MvxViewModel VmContext { get; protected set; }
    /// <summary>
    /// Held weakly, so the hint does not keep the caller alive.
    /// </summary>
    protected WeakReference<MvxViewModel> WeakCallingViewModel { get; set; }
    public MvxViewModelRequest MvxViewModelRequest { get; protected set; }
    public bool AllowMultipleOnPhone { get; set; }
    protected WeakReference<AwaitableWorkflowService> WeakAwaitableWorkflowService { get; set; }

    /// <summary>
    /// Null when the calling view model has been collected.
    /// </summary>
    public MvxViewModel CallingViewModel =>
        (WeakCallingViewModel.TryGetTarget(out var result) ? result : null);

    /// <summary>
    /// The null-conditional is needed because the weak reference exists only when a workflow
    /// service was passed to the constructor.
    /// </summary>
    public AwaitableWorkflowService AwaitableWorkflowService =>
        (WeakAwaitableWorkflowService?.TryGetTarget(out var result) == true ? result : null);
}

public class ShowPopoverViewModelHint<T> : ShowPopoverViewModelHint
{
    public ShowPopoverViewModelHint(string context, object originatingView, MvxViewModel callingViewModel, IDictionary<string, string> parameterValues = null, IDictionary<string, string> presentationValues = null, AwaitableWorkflowService awaitableWorkflowService = null, bool allowMultipleOnPhone = false, MvxViewModel vmContext = null) : base()
    {
        Context = context;
        OriginatingView = originatingView;
        WeakCallingViewModel = new WeakReference<MvxViewModel>(callingViewModel);
        AllowMultipleOnPhone = allowMultipleOnPhone;
        VmContext = vmContext;

        // With no service passed, WeakAwaitableWorkflowService stays null and
        // AwaitableWorkflowService returns null.
        if (awaitableWorkflowService != null)
            WeakAwaitableWorkflowService = new WeakReference<AwaitableWorkflowService>(awaitableWorkflowService);

        MvxViewModelRequest = new MvxViewModelRequest
        {
            ParameterValues = parameterValues,
            PresentationValues = presentationValues,
            ViewModelType = typeof(T)
        };
    }
}
