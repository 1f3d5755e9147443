/*
 * Binds the target's TextSource through the "Language" value converter, with the given key passed
 * as the converter parameter.
 */
using MvvmCross.Binding.BindingContext;

namespace LannoDor.Core.Extensions
{
    public static class BindingExtensions
    {
        public static MvxFluentBindingDescription<TTarget, TSource> Localize<TTarget, TSource>(this MvxFluentBindingDescription<TTarget, TSource> description, string key) where TTarget : class
        {
            return description.To("TextSource").WithConversion("Language", key);
        }
    }
}
