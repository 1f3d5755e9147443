/*
 * Tool state: Unselected (0, the default), Selected or Locked.
 */
namespace LannoDor.Core.ViewModels
{
    public enum AnnotationToolState
    {
        Unselected,
        Selected,
        Locked
    }
}
