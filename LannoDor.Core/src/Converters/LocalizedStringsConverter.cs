/*
 * Joins the localized texts of keys fixed at construction and ignores the bound value. The
 * separator is the string parameter if one is given, otherwise a single space.
 */
using System;
using System.Globalization;
using System.Linq;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
    public class LocalizedStringsConverter : MvxValueConverter
	{
		private readonly string[] _keys;
		private IMvxLanguageBinder _binder;

		public LocalizedStringsConverter(params string[] keys)
		{
			_keys = keys;
			_binder = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The lookups run when string.Join enumerates the sequence, so the texts follow the
			// language at conversion time.
			var substrings = _keys.Select(s => _binder.GetText(s));
			var separator = " ";
			if (parameter is string)
			{
				separator = (string)parameter;
			}
			return string.Join(separator, substrings);
		}
	}
}
