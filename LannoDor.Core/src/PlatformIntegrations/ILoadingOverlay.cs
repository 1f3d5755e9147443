/*
 * Show returns an IDisposable handle; UpdateText changes the displayed text.
 */
using System;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface ILoadingOverlay
    {
        IDisposable Show(bool showStatusBar, bool showOverlay, string text = "", bool showStatus = false);
        void UpdateText(string text);
    }
}
