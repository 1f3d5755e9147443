// Replaces MvvmCross for this project: a text provider that reads a .resx ResourceManager in the
// current language.
using System.Globalization;
using System.Resources;
using MvvmCross.Localization;

namespace MvvmCross.Plugin.ResxLocalization
{
    public class MvxResxTextProvider : MvxTextProvider
    {
        private readonly ResourceManager _resourceManager;

        public MvxResxTextProvider(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
            CurrentLanguage = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// The culture texts are read in; setting it changes every later lookup.
        /// </summary>
        public CultureInfo CurrentLanguage { get; set; }

        /// <summary>
        /// The resource key is "namespace.type.name", leaving out the parts that are empty; so with
        /// both empty it is the name alone. A missing key gives null.
        /// </summary>
        public override string GetText(string namespaceKey, string typeKey, string name)
        {
            var resolvedKey = name;
            if (!string.IsNullOrEmpty(typeKey))
                resolvedKey = $"{typeKey}.{resolvedKey}";
            if (!string.IsNullOrEmpty(namespaceKey))
                resolvedKey = $"{namespaceKey}.{resolvedKey}";

            return _resourceManager.GetString(resolvedKey, CurrentLanguage);
        }
    }
}
