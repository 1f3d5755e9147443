/*
 * Looks up users in a collection, falling back to an inactive placeholder record, and maps
 * database users to initials, project users and daily-report users.
 */
using Extensions;
using MvvmCross;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Database.Entities;
using User = LannoDor.Database.Entities.User;

namespace LannoDor.Core.Extensions;

public static class UserExtensions
{
    public static User FirstOrFormerUser<TUser>(this IEnumerable<TUser> source, Func<TUser, bool> predicate, Guid userId) where TUser : User
    {
        // When nothing matches, returns a new inactive FormerUser that keeps the given userId and
        // has the localized "user_notavailable" text as its first name. The text provider is
        // resolved from the IoC container at call time.
        var user = source.FirstOrDefault(predicate);
        if (user == null)
        {
            var textProvider = Mvx.IoCProvider.Resolve<MvvmCross.Localization.IMvxTextProvider>();
            var userNotAvailableText = textProvider.GetText("user_notavailable");

            return new FormerUser
            {
                UserId = userId,
                FirstName = userNotAvailableText,
                LastName = string.Empty,
                IsActive = false,
                Email = string.Empty
            };
        }

        return user;
    }

    /// <summary>
    /// Joins the first characters of FirstName and LastName, and a null name adds nothing. Example:
    /// "Ann" with a null LastName gives "A".
    /// </summary>
    public static string ToInitials(this User source) => $"{source.FirstName?.FirstOrDefault()}{source.LastName?.FirstOrDefault()}";

    /// <summary>
    /// Id comes from UserProjectRelationId, while the nested user's Id comes from UserId.
    /// </summary>
    public static ProjectUser ToProjectUser(this User source) => new()
    {
        Id = source.UserProjectRelationId,
        UserId = source.UserId,
        User = ToInnerProjecttUser(source)
    };

    private static LannoDor.Client.Entities.DailyReport.User ToInnerProjecttUser(this User source) => new()
    {
        Id = source.UserId,
        FirstName = source.FirstName,
        LastName = source.LastName,
        Email = source.Email
    };

    /// <summary>
    /// Unlike ToInnerProjecttUser, takes Id from source.Id rather than source.UserId.
    /// </summary>
    public static LannoDor.Client.Entities.DailyReport.User ToDailyReportUser(this User source) => new()
    {
        Id = source.Id,
        FirstName = source.FirstName,
        LastName = source.LastName,
        Email = source.Email
    };
}
