/*
 * Formats a value into a localized format string given as the binding parameter, with optional
 * upper-casing or capitalizing. It then swaps the English deleted-account marker for its localized
 * text. Convert looks up the format by key, and GetStringValue localizes the single argument
 * first. Strings are tried as keys, and enums as "TypeName_Member" keys. Null values give an empty
 * string.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Client;

namespace LannoDor.Core.Converters;

public class LocalizedFullNameFormatConverter : MvxValueConverter
{
	private readonly MvxResxTextProvider _mvxTextProvider;

	public bool ToUpper { get; set; }

	public bool ToCapitalized { get; set; }

	public LocalizedFullNameFormatConverter()
	{
		_mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
	}

	public LocalizedFullNameFormatConverter(bool toUpper = false, bool toCapitalized = false) : this()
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

		// When the lookup yields null, the parameter itself serves as the format, for example
		// "{0}".
		var formatToUse = _mvxTextProvider.GetText(format) ?? format;
		var stringValue = GetStringValue(value);

		// The resx provider's current language drives number and date formatting, not the culture
		// argument.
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

		// The marker is searched in the finished text, so it is found whether it came from the
		// value or from the format.
		if (!formattedText.Contains("(Deleted Account)"))
		{
			return formattedText;
		}

		var translationDeleted = _mvxTextProvider.GetText("deleted_account");
		var translatedName = formattedText.Replace("(Deleted Account)", translationDeleted);
		return translatedName;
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
