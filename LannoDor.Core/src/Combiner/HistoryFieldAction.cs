/*
 * Plain holder that pairs a HistoryAction with a field name string; HistoryFieldActionCombiner
 * fills it from two binding values.
 */
using LannoDor.Client.Entities.Workflow.History;

namespace LannoDor.Core.Combiner
{
    public class HistoryFieldAction
    {
        public HistoryAction ActionType { get; set; }
        public string Field { get; set; }
    }
}
