using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    /// <summary>
    /// Does not mark the rate feature as used; the caller does that.
    /// </summary>
    public interface IFeedbackService
    {
        /// <summary>
        /// Opens the platform feedback flow (e.g. Play Store / App Store feedback)
        /// and surfaces a post-feedback toast confirming the submission.
        /// Caller is responsible for marking the "rate" feature as used.
        /// </summary>
        Task ShowFeedbackPage();
    }
}
