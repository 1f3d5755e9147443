/*
 * Turns a TimeSpan into localised day-count text; it looks up a singular or plural format through
 * the MvvmCross language binder and shows optional localised text for null.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
	public class TimespanToDaysConverter : MvxValueConverter
	{
		public string EmptyValue { get; set; }

		/// <summary>
		/// The binder is resolved from the IoC container on first use, not at construction, so the
		/// converter can be created before the binder is registered.
		/// </summary>
		private readonly Lazy<IMvxLanguageBinder> _languageBinder;

		public TimespanToDaysConverter()
			: this(string.Empty)
		{
		}

		/// <summary>
		/// emptyValue is a text key looked up through the binder, not the text that is shown.
		/// </summary>
		public TimespanToDaysConverter(string emptyValue)
		{
			EmptyValue = emptyValue;
			_languageBinder = new Lazy<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>());
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return GetEmptyText();
			}
			if (value is TimeSpan timeSpan)
			{
				// Only whole days count: 36 hours gives Days 1 and the x_day format, 3 days gives
				// x_days, and 0 or a negative span also takes x_day.
				var text = _languageBinder.Value.GetText(timeSpan.Days > 1 ? "x_days" : "x_day");
				return string.Format(text, timeSpan.Days);
			}
			// Values that are neither null nor a TimeSpan are returned unchanged.
			return value;
		}

		private string GetEmptyText()
		{
			// With no key set, null shows an empty string and the binder is never resolved.
			return !string.IsNullOrEmpty(EmptyValue) ? _languageBinder.Value.GetText(EmptyValue) : string.Empty;
		}
	}
}
