/*
 * Context menu contract: set the view, show with optional data, then close.
 */
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IContextMenuService
    {
        void SetContext(object view);
        void Show(object data = null);
        void Close();
    }
}
