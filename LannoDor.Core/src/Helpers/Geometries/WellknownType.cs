/*
 * The well-known geometry kinds, from points and lines through curves and polygons with straight
 * or curved cutouts. The last member, LinearWithDrop, is added to these.
 */
namespace LannoDor.Core.Helpers.Geometries
{
	public enum WellknownType
	{
		//https://docs.microsoft.com/en-us/openspecs/sql_data_portability/ms-ssqlr/9a79526c-bc55-413d-aa1e-3806b577ea80
		Point,
		Line, //also named LineString
		CircularCurve,
		BezierCurve,
		Polyline,
		CurvePolyline,
		Polygon,
		PolygonWithCutout,
		PolygonWithCurveCutout,
		CurvePolygon,
		CurvePolygonWithCutout,
		CurvePolygonWithCurveCutout,
		LinearWithDrop
	}
}
