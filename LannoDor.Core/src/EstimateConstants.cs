/*
 * Drawing defaults for estimate markups, such as glyph sizes, line width and opacity, along with
 * factors for converting units.
 */
namespace LannoDor.Core
{
	public static class EstimateConstants
	{
		public const string DefaultCountSymbolUnicodeCharacter = "\uf112";
		public const string DefaultTakeoffSymbolUnicodeCharacter = "\ue928";
		public const float TextFontSizeMultiplier = 0.9f;
		public const string TransparentColor = "trans";
		public const int DefaultFreehandLineWidth = 3;
		public const float HighlighterOpacity = 0.45f;
		public const float DefaultTakeoffStrokeMiter = 20.0f;
		public const float DefaultGlyphSize = 14.0f;
		public const float SmallGlyphSize = 12.0f;
		public const float MediumGlyphSize = 18.0f;
		public const float LargeGlyphSize = 24.0f;
		public const int InchesPerFoot = 12;
		/// <summary>
		/// Equal to 3 × 3 × 3, so dividing a volume of 54 cubic feet by 27 gives 2 cubic yards.
		/// </summary>
		public const int CubicFeetPerCubicYard = 27;
		public const int MillimetersPerMeter = 1000;
		/// <summary>
		/// Exact by definition, so 12 inches equals 304.8 millimeters.
		/// </summary>
		public const double MillimetersPerInch = 25.4;
	}
}
