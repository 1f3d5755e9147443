/*
 * Combines two MvvmCross binding source values into one HistoryFieldAction, so a single bound
 * target receives both the action and the field name together.
 */
using MvvmCross.Binding.Bindings.SourceSteps;
using MvvmCross.Binding.Combiners;
using LannoDor.Client.Entities.Workflow.History;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Combiner
{
    public class HistoryFieldActionCombiner : MvxValueCombiner
    {
        public override bool TryGetValue(IEnumerable<IMvxSourceStep> steps, out object value)
        {
            // Steps are read by position, so the binding's source order matters: the first must
            // yield a HistoryAction and the second a string.
            var args = steps.ToArray();

            value = new HistoryFieldAction
            {
                ActionType = (HistoryAction) args[0].GetValue(),
                Field = (string) args[1].GetValue()
            };
            return true;
        }
    }
}
