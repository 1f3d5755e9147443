// Replaces MvvmCross for this project: one bound source value that a combiner reads.
namespace MvvmCross.Binding.Bindings.SourceSteps
{
    public interface IMvxSourceStep
    {
        object GetValue();
    }
}
