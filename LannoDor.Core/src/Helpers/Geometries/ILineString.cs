/*
 * A well-known geometry that can also return its points as a list.
 */
using System.Collections.Generic;

namespace LannoDor.Core.Helpers.Geometries
{
	public interface ILineString : IWellknown
	{
		List<Point> GetPoints();
	}
}
