/*
 * Opens a share popover for a link or an image through MvvmCross presentation hints; on WPF
 * neither method shows anything.
 */
using MvvmCross;
using MvvmCross.Navigation;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;

namespace LannoDor.Core.Helpers;

public static class ShareHelper
{
    /// <summary>
    /// Resolved when the class is first used, so the MvvmCross IoC container must already be set
    /// up.
    /// </summary>
    private static readonly IDeviceInfo _deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();
    private static readonly IMvxNavigationService _navigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>();

    public static async Task ShareLink(object originatingView, string link)
    {
        await _navigationService.ChangePresentation(new CloseAllModalPresentationHint());
        if (_deviceInfo.IsWPF())
        {
        }
        else
        {
            await _navigationService.ChangePresentation(new ShowShareLinkPopoverViewModelHint(originatingView, link));
        }
    }

    public static async Task SharePhoto(object originatingView, string url, string localPath)
    {
        // Prefers the cached copy of url, falls back to localPath, and gives up silently when
        // neither names an existing file.
        string imagePath = Mvx.IoCProvider.Resolve<ILannoDorFileDownloadCache>().GetLocalFilePath(url) ?? localPath;
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            return;
        }

        if (_deviceInfo.IsWPF())
        {
        }
        else
        {
            await _navigationService.ChangePresentation(new ShowShareImagePopoverViewModelHint(originatingView, imagePath));
        }
    }
}
