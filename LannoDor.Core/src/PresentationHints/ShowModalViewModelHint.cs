/*
 * Presentation hints that show view model T modally. They carry a request built from T, an
 * entry-point flag, and an optional view model type up to which the stack is cleared.
 */
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;

namespace LannoDor.Core.PresentationHints;

public class ShowModalViewModelHint : MvxPresentationHint
{
    protected ShowModalViewModelHint() : base()
    {
    }

    public MvxViewModelRequest MvxViewModelRequest { get; protected set; }
    public bool IsEntryPoint { get; protected set; }
    public Type ViewModelToClearUpTo { get; protected set; }
}

public class ShowModalViewModelHint<T> : ShowModalViewModelHint
{
    /// <summary>
    /// By default the hint is an entry point and no clear-up type is set. The dictionaries go into
    /// the request unchanged and may be null.
    /// </summary>
    public ShowModalViewModelHint(bool isEntryPoint = true, Type viewModelToClearUpTo = null, IDictionary<string, string> parameterValues = null, IDictionary<string, string> presentationValues = null) : base()
    {
        IsEntryPoint = isEntryPoint;
        ViewModelToClearUpTo = viewModelToClearUpTo;
        MvxViewModelRequest = new MvxViewModelRequest
        {
            ParameterValues = parameterValues,
            PresentationValues = presentationValues,
            ViewModelType = typeof(T)
        };
    }
}
