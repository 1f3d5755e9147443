using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    /// <summary>
    /// Transient message with an icon; duration is in seconds and defaults to 3.
    /// </summary>
    public interface IAsyncToast
    {
        /// <summary>
        /// Show the specified message, icon and duration.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="icon">Icon.</param>
        /// <param name="duration">Duration.</param>
        Task Show(string message, string icon, double duration = 3.0);
    }
}
