/*
 * Localizes an enum value by looking up the key formed from its type name, an underscore and its
 * member name.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
    public class LocalizedEnumStringConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            var type = value.GetType();
            var name = Enum.GetName(type, value);

            var langBinder = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
            // For example, member Open of IssueStatus looks up "IssueStatus_Open". A value with no
            // named member gives a key ending in the underscore. A non-enum value makes
            // Enum.GetName throw.
            return langBinder.GetText(type.Name + "_" + name);
        }
    }
}
