/*
 * MvvmCross view model with a settable project id and an optional workflow type id.
 */
using MvvmCross.ViewModels;
using System;

namespace ViewModels.Browse
{
    public interface IBaseBrowseViewModel : IMvxViewModel
    {
        Guid ProjectId { get; set; }

        Guid? WorkflowTypeId { get; set; }
    }
}
