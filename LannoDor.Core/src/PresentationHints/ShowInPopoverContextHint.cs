/*
 * Presentation hints that show a view model inside a named popover context. The generic subclass
 * builds a view model request for type T.
 */
using MvvmCross.ViewModels;
using System.Collections.Generic;

namespace LannoDor.Core.PresentationHints;

public abstract class ShowInPopoverContextHint : MvxPresentationHint
{
    protected ShowInPopoverContextHint() : base()
    {
    }

    public string Context { get; protected set; }
    public MvxViewModelRequest MvxViewModelRequest { get; protected set; }
}

public class ShowInPopoverContextHint<T> : ShowInPopoverContextHint
{
    /// <summary>
    /// Either dictionary may be null; both go into the request unchanged, and T becomes its view
    /// model type.
    /// </summary>
    public ShowInPopoverContextHint(string context, IDictionary<string, string> parameterValues = null, IDictionary<string, string> presentationValues = null) : base()
    {
        Context = context;
        MvxViewModelRequest = new MvxViewModelRequest
        {
            ParameterValues = parameterValues,
            PresentationValues = presentationValues,
            ViewModelType = typeof(T)
        };
    }
}
