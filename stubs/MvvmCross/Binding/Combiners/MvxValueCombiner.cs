// Replaces MvvmCross for this project: combines the values of several bound source steps into one.
using System.Collections.Generic;
using MvvmCross.Binding.Bindings.SourceSteps;

namespace MvvmCross.Binding.Combiners
{
    public abstract class MvxValueCombiner
    {
        public abstract bool TryGetValue(IEnumerable<IMvxSourceStep> steps, out object value);
    }
}
