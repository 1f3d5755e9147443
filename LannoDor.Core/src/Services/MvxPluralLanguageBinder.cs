/*
 * Chooses a text id or its "_plural" variant from a count, then does the usual MvvmCross text
 * lookup.
 */
using Extensions;
using MvvmCross.Localization;

namespace LannoDor.Core.Services;

internal class MvxPluralLanguageBinder : MvxLanguageBinder, IMvxPluralLanguageBinder
{
    public MvxPluralLanguageBinder(string namespaceName = null, string typeName = null) : base(namespaceName, typeName)
    {
    }

    public string GetPluralText(string id, int count)
    {
        // With id "item": 2 gives "item_plural", and 0 gives it only for English; 1, negative
        // counts and zero in any other language give "item".
        if (count > 1)
        {
            return base.GetText(id + "_plural");
        }
        else if (count == 0)
        {
            var language = GetTextProvider()?.GetLanguage() ?? System.Globalization.CultureInfo.InvariantCulture;
            if (language.TwoLetterISOLanguageName == "en")
            {
                return base.GetText(id + "_plural"); // in english zero takes the plural form
            }
        }

        return base.GetText(id);
    }
}
