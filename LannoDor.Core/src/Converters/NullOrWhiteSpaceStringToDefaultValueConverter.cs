/*
 * Shows a value's text when it has visible characters, otherwise a localized fallback. The
 * fallback key is the string parameter or, failing that, DefaultKey.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
    public class NullOrWhiteSpaceStringToDefaultValueConverter : MvxValueConverter
	{
		private readonly Lazy<IMvxLanguageBinder> _languageBinder;

		public string DefaultKey { get; }

		public NullOrWhiteSpaceStringToDefaultValueConverter()
		{
			_languageBinder = new Lazy<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>());
		}


		public NullOrWhiteSpaceStringToDefaultValueConverter(string defaultKey) : this()
		{
			// The parameterless constructor leaves DefaultKey null, while this one turns a null
			// key into an empty string.
			DefaultKey = defaultKey ?? string.Empty;
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any object is judged by its ToString text, so 0 shows as "0", while null or "  "
			// falls through to the fallback.
			var stringValue = value?.ToString();

			if (!string.IsNullOrWhiteSpace(stringValue) || (value as Guid? is {} guid && guid != Guid.Empty))
			{
				return stringValue;
			}

			var formatKey = parameter as string;

			return _languageBinder.Value.GetText(formatKey ?? DefaultKey);
		}
	}
}
