/*
 * Picks one of two localized texts by a bool. Null or non-bool values count as false and get the
 * NegativeTextKey text.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
	public class BoolToLocalizedTextConverter : MvxValueConverter
	{
		/// <summary>
		/// Lazy, so the language binder is resolved on the first conversion rather than when the
		/// converter is constructed.
		/// </summary>
		private readonly Lazy<IMvxLanguageBinder> TextSource = new Lazy<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>());

		public string PositiveTextKey { get; set; }
		public string NegativeTextKey { get; set; }

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ((value as bool?) ?? false) ? TextSource.Value.GetText(PositiveTextKey) : TextSource.Value.GetText(NegativeTextKey);
		}
	}
}
