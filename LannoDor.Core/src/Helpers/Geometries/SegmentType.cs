/*
 * Whether a path segment is a straight line or an arc.
 */
namespace LannoDor.Core.Helpers.Geometries
{
	public enum SegmentType
	{
		Line,
		Arc
	}
}
