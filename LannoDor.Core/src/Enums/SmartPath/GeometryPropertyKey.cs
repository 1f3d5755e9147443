/*
 * Keys that name the measured properties of a geometry, such as area, volume, linear length, rise,
 * run, angle and scale.
 */
namespace LannoDor.Core.Enums.SmartPath
{
	public enum GeometryPropertyKey
	{
		Area,
		Volume,
		PitchedArea,
		PitchedLinear,
		SurfaceArea,
		Linear,
		Depth,
		Rise,
		Run,
		Angle,
		FlatArea,
		FlatLinear,
		Height,
		Width,
		DropCount,
		DropLength,
		Scale,
		Multiplier
	}
}
