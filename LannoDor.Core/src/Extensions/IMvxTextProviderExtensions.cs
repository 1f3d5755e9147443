using System.Globalization;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace Extensions
{
    /// <summary>
    /// Extension methods for Mvx resource localization languages
    /// </summary>
    public static class IMvxTextProviderExtensions
    {
        /// <summary>
        /// Gets the language using MvxTextProvider.GetText without namespace/type name. 
        /// The type name is searched based on the current running executing stack based on the assembly of the executing code.
        /// </summary>
        /// <returns>The text.</returns>
        /// <param name="mvxTextProvider">Mvx text provider</param>
        /// <param name="key">Key.</param>
        public static string GetText(this IMvxTextProvider mvxTextProvider, string key)
        {
            // Empty namespace and type names make the provider look the key up without them.
            return mvxTextProvider.GetText("", "", key);
        }

        /// <summary>
        /// Gets the language with data replacement passed through <see cref="string.Format(string,object[])"/>.
        /// </summary>
        /// <returns>The text.</returns>
        /// <param name="mvxTextProvider">Mvx text provider.</param>
        /// <param name="key">Key.</param>
        /// <param name="formatArgs">Format arguments.</param>
        public static string GetText(this IMvxTextProvider mvxTextProvider, string key, params object[] formatArgs)
        {
            // Placeholders in the translated text are filled from formatArgs, e.g. "{0} items"
            // with 3 gives "3 items".
            return mvxTextProvider.GetText("", "", key, formatArgs);
        }

        public static CultureInfo GetLanguage(this IMvxTextProvider mvxTextProvider)
        {
            // Requires an MvxResxTextProvider; any other type makes the as-cast null and reading
            // CurrentLanguage throws NullReferenceException.
            return (mvxTextProvider as MvxResxTextProvider).CurrentLanguage;
        }

        /// <summary>
        /// language must be a culture name CultureInfo accepts, e.g. "fr-FR"; an unknown name
        /// throws CultureNotFoundException, and a provider that isn't MvxResxTextProvider throws
        /// NullReferenceException.
        /// </summary>
        public static void SetLanguage(this IMvxTextProvider mvxTextProvider, string language)
        {
            (mvxTextProvider as MvxResxTextProvider).CurrentLanguage = new CultureInfo(language);
        }
    }
}
