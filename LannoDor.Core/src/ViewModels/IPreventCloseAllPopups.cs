/*
 * Single settable bool flag, named PreventCloseAllPopups.
 */
namespace LannoDor.Core.ViewModels
{
    public interface IPreventCloseAllPopups
    {
        bool PreventCloseAllPopups { get; set; }
    }
}
