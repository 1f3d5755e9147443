// Replaces MvvmCross for this project: the description of a binding, as views build it fluently.
namespace MvvmCross.Binding.BindingContext
{
    public class MvxFluentBindingDescription<TTarget, TSource>
        where TTarget : class
    {
        public string SourcePath { get; private set; }

        public string ConverterName { get; private set; }

        public object ConverterParameter { get; private set; }

        public MvxFluentBindingDescription<TTarget, TSource> To(string sourcePath)
        {
            SourcePath = sourcePath;
            return this;
        }

        public MvxFluentBindingDescription<TTarget, TSource> WithConversion(string converterName, object converterParameter = null)
        {
            ConverterName = converterName;
            ConverterParameter = converterParameter;
            return this;
        }
    }
}
