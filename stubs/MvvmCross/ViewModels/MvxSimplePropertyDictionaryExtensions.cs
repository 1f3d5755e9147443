// Replaces MvvmCross for this project: turns the parameter objects that view models hand to
// navigation into the string dictionary a bundle carries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace MvvmCross.ViewModels
{
    public static class MvxSimplePropertyDictionaryExtensions
    {
        /// <summary>
        /// One entry per readable public property of the object, its value written with the
        /// invariant culture; properties that are null are left out. A dictionary of strings is
        /// copied as it is and null gives an empty dictionary. Keys compare without regard to case,
        /// so a sender's IssueId is found by a reader asking for issueId.
        /// </summary>
        public static IDictionary<string, string> ToSimplePropertyDictionary(this object input)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            switch (input)
            {
                case null:
                    return result;
                case IDictionary<string, string> strings:
                    foreach (var pair in strings)
                        result[pair.Key] = pair.Value;
                    return result;
            }

            foreach (var property in input.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(input);
                if (value != null)
                    result[property.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return result;
        }
    }
}
