/*
 * Holds a titled group of workflow view models for a list. The group also carries a count text
 * that compares the number of listed items against an optional total, plus a collapsed flag that
 * starts false.
 */
using System.Collections.Generic;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class GroupedWorkflowsViewModel
    {
        #region Data
        public string Title { get; set; }
        public ObservableList<WorkflowViewModel> Workflows { get; set; }
        public int Count => Workflows.Count;
        public int? TotalCount { get; set; }
        public string CountText 
        { 
            get
            {
                // Count reads Workflows, so Workflows must not be null. With no items the text is
                // empty. If TotalCount is null or equal to Count, only the count shows, e.g. "5".
                // Otherwise both show, e.g. "5/8".
                if (Count == 0)
                    return string.Empty;
                else
                    return Count == (TotalCount ?? Count) ? Count.ToString() : $"{Count}/{TotalCount}";
            }
        }
        public bool IsCollapsed { get; set; }
        #endregion


        public GroupedWorkflowsViewModel(string title, List<WorkflowViewModel> workflows, int? totalCount)
        {
            Title = title;
            Workflows = new ObservableList<WorkflowViewModel>(workflows);
            TotalCount = totalCount;
        }
    }
}
