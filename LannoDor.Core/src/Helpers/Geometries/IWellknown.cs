/*
 * A geometry that gives its WKT text and its type, and can be scaled.
 */
namespace LannoDor.Core.Helpers.Geometries
{
	public interface IWellknown
	{
		string Wkt();
		WellknownType GetWellknownType();
		IWellknown Scale(decimal x, decimal y);
	}
}
