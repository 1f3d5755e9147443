/*
 * Two-value enum naming a scroll target: Top or Bottom.
 */
namespace LannoDor.Core.Messages
{
    public enum ScrollPosition
    {
        Top,
        Bottom,
    }
}
