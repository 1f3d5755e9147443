/*
 * Generic holder exposing one settable Value of type T.
 */
namespace LannoDor.Core.ViewModels
{
    public interface IContextMenuData<T>
    {
        T Value { get; set; }
    }
}
