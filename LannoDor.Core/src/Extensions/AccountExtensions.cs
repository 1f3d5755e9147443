/*
 * Adds two Account helpers: one picks a document-navigation flag by asking the device info whether
 * the app runs on WPF, and the other copies the id, names and email into a daily-report User.
 */
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Settings;
using User = LannoDor.Client.Entities.DailyReport.User;

namespace LannoDor.Core.Extensions
{
    public static class AccountExtensions
    {
        public static bool IsDocumentNavigationEnabled(this Account source)
        {
            // Resolved from the MvvmCross container on every call, so the container must be set up
            // before this is used.
            var deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
            return deviceInfo.IsWPF() ? source.DocumentWPFNavigationVisible : source.DocumentNavigationVisible;
        }

        public static User ToUser(this Account source)
        {
            return new User
            {
                Id = source.Id,
                FirstName = source.FirstName,
                LastName = source.LastName,
                Email = source.Email
            };
        }
    }
}
