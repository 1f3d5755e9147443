/*
 * Turns an int count into pluralized text for the x_folder key, resolving the plural binder from
 * the container on each call.
 */
using System;
using System.Globalization;
using LannoDor.Core.Services;
using MvvmCross;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class FolderCountConverter : IMvxValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			var count = (value as int?) ?? 0;
			var text = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>().GetPluralText("x_folder", count);
	        // The chosen plural text is used as a format string and filled with the count. A
	        // non-int value is treated as 0.
	        return string.Format(text, count);
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			throw new System.NotImplementedException();
		}
    }
}
