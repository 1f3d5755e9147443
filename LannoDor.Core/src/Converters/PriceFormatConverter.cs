/*
 * Formats decimal prices for display and parses edited text back into decimals. Convert shows a
 * missing price through the EmptyValue text key. Otherwise it shows the number in the general
 * format or through the currency_symbol text. ConvertBack turns the last comma into a dot and
 * parses with the invariant culture.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
	public class PriceFormatConverter : MvxValueConverter
	{
		private readonly MvxResxTextProvider _mvxTextProvider;

		public bool InsertCurrencyCharacter { get; set; }

		public string EmptyValue { get; set; }

		public PriceFormatConverter() : this(string.Empty, false)
		{
		}

		public PriceFormatConverter(string emptyValue) : this(emptyValue, false)
		{
		}

		public PriceFormatConverter(bool insertCurrencyCharacter) : this(string.Empty, insertCurrencyCharacter)
		{
		}

		public PriceFormatConverter(string emptyValue, bool insertCurrencyCharacter)
		{
			EmptyValue = emptyValue;
			InsertCurrencyCharacter = insertCurrencyCharacter;
			_mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a boxed decimal counts, so a double or int gives the empty text.
			var price = value as decimal?;
			if (!price.HasValue)
			{
				return GetEmptyText();
			}

			return InsertCurrencyCharacter ? _mvxTextProvider.GetText("currency_symbol", price.Value) : price.Value.ToString("G");
		}

		public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var stringValue = value?.ToString() ?? string.Empty;

			// For example, "12,5" becomes "12.5" and parses as 12.5. Only the last comma is
			// changed.
			var commaIndex = stringValue.LastIndexOf(",", StringComparison.Ordinal);
			if (commaIndex > -1)
			{
				stringValue = stringValue.Remove(commaIndex, 1).Insert(commaIndex, ".");
			}

			// Texts longer than 17 characters are replaced by EmptyValue before parsing, so they
			// parse only if EmptyValue is itself a number. Any failed parse returns null.
			if (decimal.TryParse(
				stringValue.Length <= 17 ? stringValue : EmptyValue,
				NumberStyles.Currency,
				CultureInfo.InvariantCulture,
				out decimal result))
			{
				return result;
			}

			return null;
		}

		private string GetEmptyText()
		{
			// EmptyValue is treated as a text key, not as literal text.
			return !string.IsNullOrEmpty(EmptyValue) ? _mvxTextProvider.GetText(EmptyValue) : string.Empty;
		}
	}
}
