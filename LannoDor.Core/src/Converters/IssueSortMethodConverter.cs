/*
 * Returns true when the bound sort method equals the one passed as the binding parameter. A
 * parameter of any other type is cast to null and never matches.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Converters
{
    public class IssueSortMethodConverter : MvxValueConverter<IssueSortMethod>
    {
        protected override object Convert(IssueSortMethod issueSortMethod, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            var typedParameter = parameter as IssueSortMethod?;
            return issueSortMethod == typedParameter;
        }
    }
}
