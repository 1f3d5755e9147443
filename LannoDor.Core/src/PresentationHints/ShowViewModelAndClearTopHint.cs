/*
 * Presentation hints that show view model T and clear views above it. The stack is cleared up to
 * an optional view model type, and a request is built from T.
 */
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;

namespace LannoDor.Core.PresentationHints;

public abstract class ShowViewModelAndClearTopHint : MvxPresentationHint
{
    protected ShowViewModelAndClearTopHint() : base()
    {
    }

    public MvxViewModelRequest MvxViewModelRequest { get; protected set; }
    public Type ViewModelToClearUpTo { get; protected set; }
}

public class ShowViewModelAndClearTopHint<T> : ShowViewModelAndClearTopHint
{
    /// <summary>
    /// viewModelToClearUpTo defaults to null. The dictionaries go into the request unchanged and
    /// may be null, and T becomes the view model type.
    /// </summary>
    public ShowViewModelAndClearTopHint(Type viewModelToClearUpTo = null, IDictionary<string, string> parameterValues = null, IDictionary<string, string> presentationValues = null) : base()
    {
        ViewModelToClearUpTo = viewModelToClearUpTo;
        MvxViewModelRequest = new MvxViewModelRequest
        {
            ParameterValues = parameterValues,
            PresentationValues = presentationValues,
            ViewModelType = typeof(T)
        };
    }
}
