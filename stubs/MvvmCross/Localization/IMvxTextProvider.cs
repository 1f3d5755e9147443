// Replaces MvvmCross for this project: localized text looked up by namespace, type and name.
namespace MvvmCross.Localization
{
    public interface IMvxTextProvider
    {
        string GetText(string namespaceKey, string typeKey, string name);

        string GetText(string namespaceKey, string typeKey, string name, params object[] formatArgs);
    }

    /// <summary>
    /// The formatting half that every text provider shares: the looked-up text is the format
    /// string for the arguments.
    /// </summary>
    public abstract class MvxTextProvider : IMvxTextProvider
    {
        public abstract string GetText(string namespaceKey, string typeKey, string name);

        public string GetText(string namespaceKey, string typeKey, string name, params object[] formatArgs)
        {
            var format = GetText(namespaceKey, typeKey, name);
            return format == null ? null : string.Format(format, formatArgs);
        }
    }
}
