// Replaces MvvmCross for this project: text lookups for one namespace and type, through the
// registered IMvxTextProvider.
using MvvmCross.Exceptions;

namespace MvvmCross.Localization
{
    public interface IMvxLanguageBinder
    {
        string GetText(string entryKey);

        string GetText(string entryKey, params object[] args);
    }

    public class MvxLanguageBinder : IMvxLanguageBinder
    {
        private readonly string _namespaceName;
        private readonly string _typeName;
        private IMvxTextProvider _textProvider;

        public MvxLanguageBinder(string namespaceName = null, string typeName = null)
        {
            _namespaceName = namespaceName;
            _typeName = typeName;
        }

        /// <summary>
        /// The provider registered in the container, looked up on first use; null while none is
        /// registered.
        /// </summary>
        protected IMvxTextProvider GetTextProvider()
        {
            if (_textProvider == null && Mvx.IoCProvider.TryResolve<IMvxTextProvider>(out var provider))
                _textProvider = provider;
            return _textProvider;
        }

        public virtual string GetText(string entryKey)
        {
            return TextProvider().GetText(_namespaceName, _typeName, entryKey);
        }

        public virtual string GetText(string entryKey, params object[] args)
        {
            return TextProvider().GetText(_namespaceName, _typeName, entryKey, args);
        }

        private IMvxTextProvider TextProvider()
        {
            return GetTextProvider() ?? throw new MvxException("No IMvxTextProvider is registered, so no text can be looked up");
        }
    }
}
