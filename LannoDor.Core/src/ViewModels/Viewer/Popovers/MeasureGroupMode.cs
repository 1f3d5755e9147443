/*
 * Measure group mode: Read (0, the default), Edit or Assign.
 */
namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public enum MeasureGroupMode
    {
        Read,
        Edit,
        Assign
    }
}
