/*
 * Exposes the calling view as a settable object reference.
 */
namespace LannoDor.Core.ViewModels
{
    public interface IHasCallingView
    {
        object CallingView { get; set; }
    }
}
