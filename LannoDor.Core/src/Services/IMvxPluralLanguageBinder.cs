/*
 * Extends the MvvmCross language binder with plural text lookup by id and count.
 */
using MvvmCross.Localization;

namespace LannoDor.Core.Services
{
    public interface IMvxPluralLanguageBinder : IMvxLanguageBinder
    {
        string GetPluralText(string id, int count);
    }
}
