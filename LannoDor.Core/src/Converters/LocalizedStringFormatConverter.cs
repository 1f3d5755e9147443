/*
 * Formats a value into a localized format string given as the binding parameter, with optional
 * upper-casing or capitalizing. Convert looks up the format by key and falls back to the parameter
 * as a literal format. GetStringValue localizes the single argument: strings are tried as keys,
 * and enums as "TypeName_Member" keys. Null values give an empty string, and so do unset dates.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Client;


namespace LannoDor.Core.Converters
{
	public class LocalizedStringFormatConverter : MvxValueConverter
	{
		private readonly MvxResxTextProvider _mvxTextProvider;

		public bool ToUpper { get; set; }

		public bool ToCapitalized { get; set; }

		public LocalizedStringFormatConverter()
		{
			_mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
		}

		public LocalizedStringFormatConverter(bool toUpper = false, bool toCapitalized = false) : this()
		{
			ToUpper = toUpper;
			ToCapitalized = toCapitalized;
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var format = parameter as string;
			if (value == null)
			{
				return string.Empty;
			}
			else if (value is DateTime dateValue && dateValue == DateTime.MinValue)
			{
				// A DateTime or DateTimeOffset equal to its MinValue counts as unset and shows as
				// empty rather than as a year-one date.
				return string.Empty;
			}
			else if (value is DateTimeOffset dateOffsetValue && dateOffsetValue == DateTimeOffset.MinValue)
			{
				return string.Empty;
			}

			// When the lookup yields null, the parameter itself serves as the format, for example
			// "{0:d}".
			var formatToUse = _mvxTextProvider.GetText(format) ?? format;
			var stringValue = GetStringValue(value);

			// The resx provider's current language drives number and date formatting, not the
			// culture argument.
			var formattedText = string.Format(_mvxTextProvider.CurrentLanguage, formatToUse, stringValue);
			if (ToUpper)
			{
				formattedText = formattedText.ToUpper();
			}

			if (ToCapitalized && !string.IsNullOrEmpty(formattedText))
			{
				// ToUpper runs first, so with both flags set the whole text ends up upper-case. A
				// one-character text is upper-cased as a whole.
				formattedText = formattedText.Length > 1 ? char.ToUpper(formattedText[0]) + formattedText.Substring(1) : formattedText.ToUpper();
			}

			return formattedText;
		}

		private object GetStringValue(object value)
		{
			try
			{
				if (value is string)
				{
					var stringValue = value as string;
					return _mvxTextProvider.GetText(stringValue) ?? stringValue;
				}
				else if (value is Enum)
				{
					// For example, Priority.High looks up "Priority_High", then "priority_high". A
					// blank result leaves the raw enum, which string.Format prints by member name.
					var key = $"{value.GetType().Name}_{Enum.GetName(value.GetType(), value)}";
					var localizedValue = _mvxTextProvider.GetText(key) ?? _mvxTextProvider.GetText(key.ToLowerInvariant());
					if (!string.IsNullOrWhiteSpace(localizedValue))
					{
						return localizedValue;
					}
				}

				return value;
			}
			catch (Exception e)
			{
				// Any lookup error is logged and the raw value is used, so formatting still goes
				// ahead.
				e.LogException();
				return value;
			}
		}
	}
}
