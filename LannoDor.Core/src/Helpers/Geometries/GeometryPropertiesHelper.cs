/*
 * Builds ordered lists of GeometryProperty rows, each with a translated title and a formatted
 * value, for polygon, polyline, count and linear-with-drop annotations, and computes the
 * real-world measurements those rows display. The four public Create*Properties methods pick
 * sections from the geometry's rise/run, depth, line width and height fields. They format lengths
 * as feet-inches or millimetres and finish with multiplier, tags and labels; all but the count
 * variant also add a scale row and an empty SegmentWarning row.
 * CalculateAndUpdateGeometryMeasurements parses the WKT, divides coordinates by the document
 * resolution and applies the drawing scale ratio. It writes ScaledArea, ScaledLength, ScaledWidth,
 * ScaledHeight and TotalMeasuredQty back onto the geometry. The Area and Linear rows recompute
 * their value only while it is still zero, while rows such as FlatArea and FlatLinear show
 * whatever an earlier measurement left on the geometry.
 */
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client.Entities.SmartPath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers.Geometries;

public static class GeometryPropertiesHelper
{
    /// <summary>
    /// LineWidth value that marks a polyline as a 3D volume. IsVolume3D compares against it
    /// exactly.
    /// </summary>
    private const int _volume3DIndicator = -1;
    private const string _degreeSymbol = "°";
    /// <summary>
    /// Resolved from the MvvmCross IoC container on every access rather than cached. Creating any
    /// translated property therefore requires an IMvxLanguageBinder to be registered by then.
    /// </summary>
    private static IMvxLanguageBinder TextSource => Mvx.IoCProvider?.Resolve<IMvxLanguageBinder>();

    #region Public API

    /// <summary>
    /// Row order: a pitched section (pitched area, rise, run, angle, flat area, flat linear) and a
    /// depth-based volume section can both appear. A plain Area row is added only when neither
    /// applies. Linear follows unless the geometry is pitched, then scale, multiplier, tags and
    /// labels, and finally the warning row.
    /// </summary>
    public static GeometryProperty[] CreatePolygonProperties(
        SmartPathGeometry smartPathGeometry,
        List<SmartPathLabel> tags,
        List<SmartPathLabel> labels)
    {
        var properties = new List<GeometryProperty>();

        // Cleared by either specialised section. It also decides tag/label order: plain area
        // polygons list tags first, while pitched or volume polygons list labels first.
        bool isAreaNeeded = true;

        // Pitched area properties
        var isPitch = IsPitchedGeometry(smartPathGeometry);
        // Pitch needs both rise and run above zero, so a rise with zero run leaves the geometry
        // treated as flat.
        if (isPitch)
        {
            isAreaNeeded = false;
            AddPitchedAreaProperties(properties, smartPathGeometry);
        }

        // 2D Volume properties
        if (IsVolume2D(smartPathGeometry))
        {
            isAreaNeeded = false;
            AddVolume2DProperties(properties, smartPathGeometry);
        }

        // CreateAreaProperty may compute ScaledArea from the WKT and store it on the geometry when
        // it is still zero.
        if (isAreaNeeded)
            properties.Add(CreateAreaProperty(smartPathGeometry));

        // Linear properties
        if (!isPitch)
            properties.Add(CreateLinearProperty(smartPathGeometry));
        
        properties.Add(CreateScaleProperty(smartPathGeometry));
        properties.Add(CreateMultiplierProperty(smartPathGeometry));

        // Add tags and labels
        AddLabelsAndTags(properties, tags, labels, isAreaNeeded);
        
        // Always the last row. Its value is empty, so only the translated title carries meaning.
        AddSegmentWarning(properties);

        return properties.ToArray();
    }

    /// <summary>
    /// Volume (LineWidth sentinel), pitched and surface-area sections are tested independently, so
    /// a polyline matching several gets each section in that order. Linear is added unless pitched.
    /// Tags precede labels only when none of the three sections matched.
    /// </summary>
    public static GeometryProperty[] CreatePolylineProperties(
        SmartPathGeometry smartPathGeometry,
        List<SmartPathLabel> tags,
        List<SmartPathLabel> labels)
    {
        var properties = new List<GeometryProperty>();

        bool isLinearNeeded = true;

        // 3D Volume properties
        var isVolume = IsVolume3D(smartPathGeometry);
        if (isVolume)
        {
            isLinearNeeded = false;
            AddVolume3DProperties(properties, smartPathGeometry);
        }

        // Pitched linear properties
        var isPitched = IsPitchedGeometry(smartPathGeometry);
        // A pitched polyline replaces the Linear row with PitchedLinear plus a FlatLinear row,
        // which is why Linear is skipped below.
        if (isPitched)
        {
            isLinearNeeded = false;
            AddPitchedLinearProperties(properties, smartPathGeometry);
        }

        // Surface Area properties
        var isSurfaceArea = IsSurfaceArea(smartPathGeometry);
        if (isSurfaceArea)
        {
            isLinearNeeded = false;
            AddSurfaceAreaProperties(properties, smartPathGeometry);
        }

        // Linear properties
        if (!isPitched)
            properties.Add(CreateLinearProperty(smartPathGeometry));

        properties.Add(CreateScaleProperty(smartPathGeometry));
        properties.Add(CreateMultiplierProperty(smartPathGeometry));

        // Add tags and labels
        AddLabelsAndTags(properties, tags, labels, isLinearNeeded);

        AddSegmentWarning(properties);

        return properties.ToArray();
    }

    /// <summary>
    /// Count annotations get only the multiplier row and then labels before tags. There is no
    /// scale, linear or warning row, since counts carry no measured length.
    /// </summary>
    public static GeometryProperty[] CreateCountProperties(
        SmartPathGeometry smartPathGeometry,
        List<SmartPathLabel> tags,
        List<SmartPathLabel> labels)
    {
        var properties = new List<GeometryProperty>();

        properties.Add(CreateMultiplierProperty(smartPathGeometry));

        // Add tags and labels
        AddLabelsAndTags(properties, tags, labels, false);

        return properties.ToArray();
    }

    public static GeometryProperty[] CreateLinearWithDropProperties(
        SmartPathGeometry smartPathGeometry,
        List<SmartPathLabel> tags,
        List<SmartPathLabel> labels)
    {
        var properties = new List<GeometryProperty>();

        properties.Add(CreateLinearProperty(smartPathGeometry));
        // DropCount is written with its default string form and indented beneath the Linear row.
        properties.Add(CreateProperty("DropCount", $"{smartPathGeometry.DropCount}", hasIndent: true, needsTranslation: true));
        // Drop length is stored in inches. Metric shows millimetres; imperial shows feet and
        // inches, so with 12 inches per foot, 30 inches gives 2' 6".
        properties.Add(CreateProperty("DropLength", smartPathGeometry.IsMetric
            ? ToInchesAsMillimeters(smartPathGeometry.DropLengthInInches) 
            : ToFeetInches(smartPathGeometry.DropLengthInInches), hasIndent: true, needsTranslation: true));
        
        properties.Add(CreateScaleProperty(smartPathGeometry));
        properties.Add(CreateMultiplierProperty(smartPathGeometry));

        // Add tags and labels
        AddLabelsAndTags(properties, tags, labels, true);

        AddSegmentWarning(properties);

        return properties.ToArray();
    }

    #endregion

    #region Formatting Helpers

    /// <summary>
    /// Format a quantity value with its display unit (e.g., "1,234.57 SQFT", "427.83 LF")
    /// </summary>
    private static string FormatQuantityWithUnit(double quantity, string displayUnit)
    {
        // N2 gives two decimals with group separators from the current culture, so 1234.567
        // becomes 1,234.57 under an en-US culture.
        return $"{quantity:N2} {displayUnit}";
    }

    /// <summary>
    /// Translated titles are looked up under the key prefixed with GeometryPropertyKey_.
    /// Untranslated rows, such as tag and label rows, use the key itself as the title.
    /// </summary>
    private static GeometryProperty CreateProperty(string key, string value, bool hasIndent = false, bool needsTranslation = true)
    {
        return new GeometryProperty
        {
            Key = key,
            Title = needsTranslation ? TextSource.GetText($"GeometryPropertyKey_{key}") : key,
            Value = value,
            HasIndent = hasIndent
        };
    }

    #endregion

    #region Geometry Type Detection

    /// <summary>
    /// Both rise and run must be positive; a zero or negative value in either makes the geometry
    /// count as not pitched.
    /// </summary>
    private static bool IsPitchedGeometry(SmartPathGeometry geometry) =>
        geometry.RiseInInches > 0 && geometry.RunInInches > 0;

    private static bool IsVolume2D(SmartPathGeometry geometry)
    {
        var depth = geometry.DepthInInches;
        return depth > 0;
    }

    /// <summary>
    /// Matches only the exact sentinel value -1. Any real line width, including zero, is not a 3D
    /// volume.
    /// </summary>
    private static bool IsVolume3D(SmartPathGeometry geometry)
    {
        var width = geometry.LineWidth;
        return width == _volume3DIndicator;
    }

    private static bool IsSurfaceArea(SmartPathGeometry geometry)
    {
        var heightInInches = geometry.HeightInInches;
        return heightInInches > 0;
    }

    #endregion

    #region Property Creation - Section Based Approach

    /// <summary>
    /// PitchedArea shows TotalMeasuredQty, the area already multiplied by pitch factor and
    /// multiplier. FlatArea shows ScaledArea and FlatLinear shows ScaledLength, both as they stand
    /// on the geometry.
    /// </summary>
    private static void AddPitchedAreaProperties(List<GeometryProperty> properties, SmartPathGeometry geometry)
    {
        properties.Add(CreateProperty("PitchedArea", 
            FormatQuantityWithUnit(geometry.TotalMeasuredQty, geometry.DisplayUnit), needsTranslation: true));
        properties.Add(CreateRiseProperty(geometry));
        properties.Add(CreateRunProperty(geometry));
        properties.Add(CreateAngleProperty(geometry));
        properties.Add(CreateProperty("FlatArea", CalculateFlatAreaFromPitch(geometry), needsTranslation: true));
        properties.Add(CreateFlatLinearProperty(geometry));
    }

    /// <summary>
    /// Volume comes first, then indented depth, then the plan Area row from which the volume was
    /// derived.
    /// </summary>
    private static void AddVolume2DProperties(List<GeometryProperty> properties, SmartPathGeometry geometry)
    {
        properties.Add(CreateVolumeProperty(geometry));
        properties.Add(CreateDepthProperty(geometry));
        properties.Add(CreateAreaProperty(geometry));
    }

    /// <summary>
    /// Width is read from WidthInInches, not from LineWidth, which holds only the -1 volume marker
    /// here.
    /// </summary>
    private static void AddVolume3DProperties(List<GeometryProperty> properties, SmartPathGeometry geometry)
    {
        properties.Add(CreateVolumeProperty(geometry));
        properties.Add(CreateProperty("Width", geometry.IsMetric
            ? ToInchesAsMillimeters(geometry.WidthInInches)
            : ToFeetInches(geometry.WidthInInches), hasIndent: true, needsTranslation: true));
        properties.Add(CreateDepthProperty(geometry));
    }

    private static void AddPitchedLinearProperties(List<GeometryProperty> properties, SmartPathGeometry geometry)
    {
        // TotalMeasuredQty is in feet here, so it uses the feet-based formatters; rise and run
        // below use the inch-based ones.
        properties.Add(CreateProperty("PitchedLinear", geometry.IsMetric
            ? ToFeetAsMillimeters(geometry.TotalMeasuredQty)
            : ToFeetInchesForScaledLength(geometry.TotalMeasuredQty), needsTranslation: true));
        properties.Add(CreateRiseProperty(geometry));
        properties.Add(CreateRunProperty(geometry));
        properties.Add(CreateAngleProperty(geometry));
        properties.Add(CreateFlatLinearProperty(geometry));
    }

    /// <summary>
    /// SurfaceArea shows TotalMeasuredQty, the polyline length multiplied by wall height, with the
    /// height row indented beneath it.
    /// </summary>
    private static void AddSurfaceAreaProperties(List<GeometryProperty> properties, SmartPathGeometry geometry)
    {
        properties.Add(CreateProperty("SurfaceArea", 
            FormatQuantityWithUnit(geometry.TotalMeasuredQty, geometry.DisplayUnit), needsTranslation: true));
        properties.Add(CreateProperty("Height", geometry.IsMetric
            ? ToInchesAsMillimeters(geometry.HeightInInches)
            : ToFeetInches(geometry.HeightInInches), hasIndent: true, needsTranslation: true));
    }

    #endregion

    #region Shared Property Creation Methods

    /// <summary>
    /// tagsFirst true adds tags then labels; false adds labels then tags. Within each group, rows
    /// are sorted by LabelId.
    /// </summary>
    private static void AddLabelsAndTags(List<GeometryProperty> properties, List<SmartPathLabel> tags, List<SmartPathLabel> labels, bool tagsFirst)
    {
        var tagProperties = tagsFirst ? CreateTagsProperty(tags) : CreateLabelsProperty(labels);
        var labelProperties = tagsFirst ? CreateLabelsProperty(labels) : CreateTagsProperty(tags);

        properties.AddRange(tagProperties);
        properties.AddRange(labelProperties);
    }

    private static void AddSegmentWarning(List<GeometryProperty> properties)
    {
        // The value is the empty string, so the row shows only its translated title.
        properties.Add(CreateProperty("SegmentWarning", ""));
    }

    /// <summary>
    /// Lazily fills ScaledArea from the WKT and stores it on the geometry as a side effect. An area
    /// that legitimately measures zero is recomputed on every call.
    /// </summary>
    private static GeometryProperty CreateAreaProperty(SmartPathGeometry smartPathGeometry)
    {
        // Calculate area if not already calculated
        if (smartPathGeometry.ScaledArea == 0 && !string.IsNullOrEmpty(smartPathGeometry.GeometryWkt))
        {
            var (area, _) = CalculatePolygonMeasurements(smartPathGeometry);
            smartPathGeometry.ScaledArea = area;
        }

        return CreateProperty("Area", 
            FormatQuantityWithUnit(smartPathGeometry.ScaledArea, smartPathGeometry.DisplayUnit), needsTranslation: true);
    }

    /// <summary>
    /// Lazily fills ScaledLength and stores it on the geometry. Polygon, Multibox and Count types
    /// take the polygon perimeter; every other type, including LinearWithDrop, takes the polyline
    /// length.
    /// </summary>
    private static GeometryProperty CreateLinearProperty(SmartPathGeometry smartPathGeometry)
    {
        // Calculate linear if not already calculated
        if (smartPathGeometry.ScaledLength == 0 && !string.IsNullOrEmpty(smartPathGeometry.GeometryWkt))
        {
            // Use appropriate calculation method based on geometry type
            if (smartPathGeometry.SmartPathAnnotationType == SmartPathAnnotationType.Polygon || 
                smartPathGeometry.SmartPathAnnotationType == SmartPathAnnotationType.Multibox ||
                smartPathGeometry.SmartPathAnnotationType == SmartPathAnnotationType.Count)
            {
                // Calculate perimeter
                var (_, perimeter) = CalculatePolygonMeasurements(smartPathGeometry);
                smartPathGeometry.ScaledLength = perimeter;
            }
            else
            {
                // Polyline geometries: calculate length
                var length = CalculatePolylineMeasurements(smartPathGeometry);
                smartPathGeometry.ScaledLength = length;
            }
        }

        // ScaledLength is in feet. Metric converts it to millimetres; imperial shows whole feet
        // plus rounded inches.
        return CreateProperty("Linear", smartPathGeometry.IsMetric
            ? ToFeetAsMillimeters(smartPathGeometry.ScaledLength)
            : ToFeetInchesForScaledLength(smartPathGeometry.ScaledLength), needsTranslation: true);
    }

    /// <summary>
    /// Imperial rise is shown as whole inches only, rounded with Math.Round's default to-even rule,
    /// so 6.5 shows as 6".
    /// </summary>
    private static GeometryProperty CreateRiseProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("Rise", smartPathGeometry.IsMetric
            ? ToInchesAsMillimeters(smartPathGeometry.RiseInInches)
            : $"{Math.Round(smartPathGeometry.RiseInInches)}\"", hasIndent: true, needsTranslation: true);
    
    private static GeometryProperty CreateRunProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("Run", smartPathGeometry.IsMetric
            ? ToInchesAsMillimeters(smartPathGeometry.RunInInches)
            : $"{Math.Round(smartPathGeometry.RunInInches)}\"", hasIndent: true, needsTranslation: true);

    /// <summary>
    /// Angle in degrees from atan2(rise, run), rounded to two places away from zero; the 0.##
    /// format drops trailing zeros. Rise 6 and run 12 give 26.565... and display as 26.57°, while
    /// rise 12 and run 12 display as 45°.
    /// </summary>
    private static GeometryProperty CreateAngleProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("Angle", $"{Math.Round(Math.Atan2(smartPathGeometry.RiseInInches, smartPathGeometry.RunInInches) * (180 / Math.PI), 2, MidpointRounding.AwayFromZero):0.##}{_degreeSymbol}", hasIndent: true, needsTranslation: true);

    /// <summary>
    /// Uses ScaledLength without recomputing it, so it shows zero unless a measurement pass has
    /// already set that length.
    /// </summary>
    private static GeometryProperty CreateFlatLinearProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("FlatLinear", smartPathGeometry.IsMetric
            ? ToFeetAsMillimeters(smartPathGeometry.ScaledLength)
            : ToFeetInchesForScaledLength(smartPathGeometry.ScaledLength), needsTranslation: true);

    private static GeometryProperty CreateVolumeProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("Volume", 
            FormatQuantityWithUnit(smartPathGeometry.TotalMeasuredQty, smartPathGeometry.DisplayUnit), needsTranslation: true);

    private static GeometryProperty CreateDepthProperty(SmartPathGeometry smartPathGeometry) =>
        CreateProperty("Depth", smartPathGeometry.IsMetric
            ? ToInchesAsMillimeters(smartPathGeometry.DepthInInches)
            : ToFeetInches(smartPathGeometry.DepthInInches), hasIndent: true, needsTranslation: true);

    /// <summary>
    /// The scale text depends on units and scale type; see GetScale for the formats.
    /// </summary>
    private static GeometryProperty CreateScaleProperty(SmartPathGeometry geometry) =>
        CreateProperty("Scale", 
            GetScale(geometry.ScaleNumerator, geometry.ScaleDenominator, geometry.IsMetric, geometry.ScaleType), needsTranslation: true);

    /// <summary>
    /// Uses the default ToString of Multiplier, which follows the current culture.
    /// </summary>
    private static GeometryProperty CreateMultiplierProperty(SmartPathGeometry geometry) =>
        CreateProperty("Multiplier", geometry.Multiplier.ToString(), needsTranslation: true);

    /// <summary>
    /// A null or empty list yields no rows. Otherwise one untranslated row per tag, with group name
    /// as key and title and label name as value, ordered by LabelId.
    /// </summary>
    private static List<GeometryProperty> CreateTagsProperty(List<SmartPathLabel> tags)
    {
        if (tags == null || !tags.Any())
            return new List<GeometryProperty>();

        return tags.OrderBy(t => t.LabelId).Select(tag =>
            CreateProperty(tag.LabelGroupName, tag.LabelName, needsTranslation: false)).ToList();
    }

    /// <summary>
    /// Same shape as CreateTagsProperty. Ordering by LabelId keeps the row order fixed regardless
    /// of list order.
    /// </summary>
    private static List<GeometryProperty> CreateLabelsProperty(List<SmartPathLabel> labels)
    {
        if (labels == null || !labels.Any())
            return new List<GeometryProperty>();

        return labels.OrderBy(l => l.LabelId).Select(label =>
            CreateProperty(label.LabelGroupName, label.LabelName, needsTranslation: false)).ToList();
    }

    #endregion

    #region Conversion Methods

    /// <summary>
    /// Input is in feet. The whole part becomes feet and the fraction becomes rounded inches; with
    /// 12 inches per foot, 12.5 gives 12' 6".
    /// </summary>
    private static string ToFeetInchesForScaledLength(double value)
    {
        int feet = (int)Math.Floor(value);
        double fractionalFeet = value - feet;

        int inches = (int)Math.Round(fractionalFeet * EstimateConstants.InchesPerFoot, MidpointRounding.AwayFromZero);
        // Rounding can reach a full foot; 12.99 gives 11.88 inches, which rounds to 12, so it
        // carries to 13' 0".
        if (inches == EstimateConstants.InchesPerFoot)
        {
            feet += 1;
            inches = 0;
        }

        return $"{feet}' {inches}\"";
    }
    
    private static string ToFeetAsMillimeters(double scaledLength)
    {
        // 304.8 mm per foot converts the feet value; 2.5 gives 762 mm and 10 gives 3,048 mm under
        // an en-US culture.
        var millimeters = Math.Round(scaledLength * 304.8, MidpointRounding.AwayFromZero);
        return $"{millimeters:N0} mm";
    }

    private static string ToInchesAsMillimeters(double inches)
    {
        // Rounded to whole millimetres, away from zero at exact halves, and shown with group
        // separators.
        var millimeters = Math.Round(inches * EstimateConstants.MillimetersPerInch, MidpointRounding.AwayFromZero);
        return $"{millimeters:N0} mm";
    }

    /// <summary>
    /// Input is in inches. Integer division gives whole feet and the remainder gives the inches;
    /// with 12 inches per foot, 30 gives 2' 6".
    /// </summary>
    private static string ToFeetInches(double totalInches)
    {
        int feet = (int)(totalInches / EstimateConstants.InchesPerFoot);
        double inches = totalInches % EstimateConstants.InchesPerFoot;

        int wholeInches = (int)Math.Round(inches, MidpointRounding.AwayFromZero);
        // A remainder such as 11.7 rounds to 12, so 35.7 inches carries to 3' 0" instead of 2'
        // 12".
        if (wholeInches == EstimateConstants.InchesPerFoot)
        {
            feet += 1;
            wholeInches = 0;
        }

        return $"{feet}' {wholeInches}\"";
    }

    /// <summary>
    /// A zero denominator yields an empty string. The denominator divided by inches-per-foot
    /// (ftInches) is the paper-to-real factor used by the imperial formats.
    /// </summary>
    private static string GetScale(double numerator, double denominator, bool isMetric, string scaleType)
    {
        if (denominator == 0) return string.Empty;

        if (isMetric)
        {
            // Metric scales are shown as a ratio reduced only when both parts are whole numbers; 2
            // and 200 give 1:100.
            var (reducedNum, reducedDen) = ReduceFraction(numerator, denominator);
            return $"{RoundFractionPart(reducedNum)}:{RoundFractionPart(reducedDen)}";
        }

        var ftInches = denominator / EstimateConstants.InchesPerFoot;

        // Handle Civil scale type (tenths)
        if (scaleType == "Civil")
        {
            // Civil scales show feet per paper inch; numerator 1 and denominator 240 give ftInches
            // 20, shown as 1" = 20'.
            var civilScale = ftInches / numerator;
            return $"1\" = {RoundFractionPart(civilScale)}'";
        }

        // Architectural scale processing
        if (Math.Abs(ftInches - 1) < 0.0001)
            return $"{RoundFractionPart(numerator)}\" = 1'";

        // When the numerator exceeds ftInches, the result is written as a mixed number of inches.
        // Numerator 3 with denominator 24 gives ftInches 2, whole part 1 and remainder 1, shown as
        // 1 1/2" = 1'.
        if (numerator > ftInches)
        {
            var feet = Math.Floor(numerator / ftInches);
            var remainder = numerator - (feet * ftInches);
            
            // Check if remainder rounds to zero
            var roundedRemainder = RoundFractionPart(remainder);
            if (roundedRemainder == 0)
            {
                return $"{(int)feet}\" = 1'";
            }
            
            return $"{(int)feet} {roundedRemainder}/{RoundFractionPart(ftInches)}\" = 1'";
        }

        // Proper fraction case: numerator 1 with denominator 48 gives ftInches 4, shown as 1/4" =
        // 1'.
        var numeratorRounded = RoundFractionPart(numerator);
        return $"{numeratorRounded}/{RoundFractionPart(ftInches)}\" = 1'";
    }

    /// <summary>
    /// Rounds to a whole number unless that gives zero, then tries one decimal, then falls back to
    /// the raw value. 3.6 gives 4, 0.3 stays 0.3, and 0.04 is returned unrounded. Math.Round
    /// defaults to to-even, so 0.5 goes to 0 and then to 0.5.
    /// </summary>
    private static double RoundFractionPart(double value)
    {
        var rounded = Math.Round(value);
        if (rounded == 0)
        {
            rounded = Math.Round(value, 1);
        }
        return rounded != 0 ? rounded : value;
    }

    private static (double numerator, double denominator) ReduceFraction(double numerator, double denominator)
    {
        // Fractions with any non-integral part are returned unreduced, since the modulo-based
        // divisor is meant for whole values.
        if (Math.Floor(numerator) != numerator || Math.Floor(denominator) != denominator)
            return (numerator, denominator);

        var gcd = FindGcd(numerator, denominator);
        numerator /= gcd;
        denominator /= gcd;
        return (numerator, denominator);
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            int temp = b;
            b = a % b;
            a = temp;
        }
        return Math.Abs(a);
    }

    /// <summary>
    /// Euclid's algorithm on doubles. GetScale has already rejected a zero denominator, so a zero
    /// numerator gives a divisor equal to the denominator and the ratio 0:1.
    /// </summary>
    private static double FindGcd(double a, double b) => b == 0 ? a : FindGcd(b, a % b);

    /// <summary>
    /// Calculates the pitch factor: sqrt(rise² + run²) / run
    /// </summary>
    private static double CalculatePitchFactor(double riseInInches, double runInInches)
    {
        // Returns zero for zero run instead of dividing by zero. Rise 6 and run 12 give
        // sqrt(180)/12, about 1.118, so 100 square feet become about 111.80 pitched.
        if (runInInches == 0) return 0;
        return Math.Sqrt(riseInInches * riseInInches + runInInches * runInInches) / runInInches;
    }

    /// <summary>
    /// Calculates the slope factor: sqrt(1 + (rise/run)²)
    /// </summary>
    private static double CalculateSlopeFactor(double riseInInches, double runInInches)
    {
        // Mathematically equal to the pitch factor; here it is only used to detect a zero run.
        if (runInInches == 0) return 0;
        var slope = riseInInches / runInInches;
        return Math.Sqrt(1 + slope * slope);
    }

    private static string CalculateFlatAreaFromPitch(SmartPathGeometry geometry)
    {
        var slopeFactor = CalculateSlopeFactor(geometry.RiseInInches, geometry.RunInInches);
        // An empty value is returned only when run is zero. Callers reach this only for pitched
        // geometry, where run is positive.
        if (slopeFactor == 0) return string.Empty;

        // ScaledArea already holds the plan area of the drawn polygon, not the pitched
        // area.
        var flatArea = geometry.ScaledArea;
        return $"{flatArea:N2} {geometry.DisplayUnit}";
    }

    #endregion

    #region Measurement Methods

    /// <summary>
    /// Rejects a null geometry, an empty WKT, and any zero document dimension or resolution. A zero
    /// resolution would make the scale factors infinite.
    /// </summary>
    private static bool IsValidForCalculation(SmartPathGeometry geometry) =>
        !string.IsNullOrEmpty(geometry?.GeometryWkt) &&
        geometry.DocumentWidth != 0 && geometry.DocumentHeight != 0 &&
        geometry.DocumentXRes != 0 && geometry.DocumentYRes != 0;

    private static IWellknown ParseAndScaleGeometry(SmartPathGeometry geometry)
    {
        var renderwell = Wellknown.Parse(geometry.GeometryWkt);

        // Scale coordinates from DPI back to normalized space (0-1)
        var scaleX = geometry.DocumentWidth / (double)geometry.DocumentXRes;
        // Each factor divided by the document size reduces to 1 / resolution, so the document size
        // cancels out. Coordinates in dots divided by dots per inch become inches, which the
        // callers treat as paper inches.
        var scaleY = geometry.DocumentHeight / (double)geometry.DocumentYRes;
        
        return renderwell.Scale((decimal)(scaleX / geometry.DocumentWidth), 
                               (decimal)(scaleY / geometry.DocumentHeight));
    }

    /// <summary>
    /// Calculates and updates measurements for a geometry, including ScaledArea, ScaledLength, ScaledWidth, and ScaledHeight
    /// </summary>
    public static void CalculateAndUpdateGeometryMeasurements(SmartPathGeometry geometry)
    {
        // A null geometry is ignored, and Count types set only TotalMeasuredQty, before the WKT
        // check runs.
        if (geometry == null)
            return;

        // Handle Count annotation type specially - no measurements needed
        if (geometry.SmartPathAnnotationType == SmartPathAnnotationType.Count)
        {
            // Set TotalMeasuredQty to the multiplier value
            geometry.TotalMeasuredQty = geometry.Multiplier;
            return;
        }

        if (string.IsNullOrEmpty(geometry.GeometryWkt))
            return;

        // Results are written straight onto the geometry. If an exception is swallowed below,
        // fields assigned before it keep their new values and later ones stay as they were.
        try
        {
            switch (geometry.SmartPathAnnotationType)
            {
                // Pitch takes precedence over depth. Taking 12 inches per foot and 27 cubic feet
                // per cubic yard, 270 square feet at 6 inches of depth with multiplier 1 gives 270
                // * 0.5 / 27 = 5 cubic yards.
                case SmartPathAnnotationType.Polygon:
                    var (area, perimeter) = CalculatePolygonMeasurements(geometry);
                    geometry.ScaledArea = area;
                    geometry.ScaledLength = perimeter;
                    
                    // Check pitched geometry first (takes precedence)
                    if (IsPitchedGeometry(geometry))
                    {
                        // Pitched area: area * pitch factor * multiplier
                        var pitchFactor = CalculatePitchFactor(geometry.RiseInInches, geometry.RunInInches);
                        geometry.TotalMeasuredQty = area * pitchFactor * geometry.Multiplier;
                    }
                    else if (IsVolume2D(geometry))
                    {
                        // Convert SQFT to CY: SQFT * depth (ft) / 27
                        geometry.TotalMeasuredQty =
                            area * (geometry.DepthInInches / EstimateConstants.InchesPerFoot) / EstimateConstants.CubicFeetPerCubicYard * geometry.Multiplier;
                    }
                    else
                    {
                        geometry.TotalMeasuredQty = area * geometry.Multiplier;
                    }

                    break;

                // Precedence is volume marker, then pitch, then height. Taking 12 and 27, 54 feet
                // at 12 inches wide and 6 inches deep gives 54 * 1 * 0.5 / 27 = 1 cubic yard; 40
                // feet at 96 inches high gives 320 square feet of surface.
                case SmartPathAnnotationType.Polyline:
                    var length = CalculatePolylineMeasurements(geometry);
                    geometry.ScaledLength = length;
                    
                    // Check geometry types in order of precedence
                    if (IsVolume3D(geometry))
                    {
                        // Volume: LF * width (ft) * depth (ft) / 27 = CY
                        geometry.TotalMeasuredQty =
                            length * (geometry.WidthInInches / EstimateConstants.InchesPerFoot) * (geometry.DepthInInches / EstimateConstants.InchesPerFoot) / EstimateConstants.CubicFeetPerCubicYard *
                            geometry.Multiplier;
                    }
                    else if (IsPitchedGeometry(geometry))
                    {
                        // Pitched linear: LF * pitch factor * multiplier
                        var pitchFactor = CalculatePitchFactor(geometry.RiseInInches, geometry.RunInInches);
                        geometry.TotalMeasuredQty = length * pitchFactor * geometry.Multiplier;
                    }
                    else if (IsSurfaceArea(geometry))
                    {
                        // Convert LF to SQFT: LF * height (ft)
                        geometry.TotalMeasuredQty = length * (geometry.HeightInInches / EstimateConstants.InchesPerFoot) * geometry.Multiplier;
                    }
                    else
                    {
                        geometry.TotalMeasuredQty = length * geometry.Multiplier;
                    }

                    break;

                // Drop lengths are converted from inches to feet and added to the run. Taking 12
                // inches per foot, 100 feet with 3 drops of 24 inches gives (100 + 3 * 2) = 106
                // before the multiplier.
                case SmartPathAnnotationType.LinearWithDrop:
                    var linearLength = CalculatePolylineMeasurements(geometry);
                    geometry.ScaledLength = linearLength;
                    
                    // LinearWithDrop: (LF + (dropCount × dropLength)) × multiplier
                    geometry.TotalMeasuredQty = (linearLength + (geometry.DropCount * (geometry.DropLengthInInches / EstimateConstants.InchesPerFoot))) * geometry.Multiplier;
                    break;

                // Rectangle and Multibox also record width and height. Quantity rules match
                // Polygon, with pitch checked before depth.
                case SmartPathAnnotationType.Rectangle:
                case SmartPathAnnotationType.Multibox:
                    var (rectArea, rectPerimeter) = CalculatePolygonMeasurements(geometry);
                    var (width, height) = CalculateRectangleMeasurements(geometry);

                    geometry.ScaledArea = rectArea;
                    geometry.ScaledLength = rectPerimeter;
                    geometry.ScaledWidth = width;
                    geometry.ScaledHeight = height;

                    if (IsPitchedGeometry(geometry))
                    {
                        var pitchFactor = CalculatePitchFactor(geometry.RiseInInches, geometry.RunInInches);
                        geometry.TotalMeasuredQty = rectArea * pitchFactor * geometry.Multiplier;
                    }
                    else if (IsVolume2D(geometry))
                    {
                        // Convert SQFT to CY: SQFT * depth (ft) / 27
                        geometry.TotalMeasuredQty =
                            rectArea * (geometry.DepthInInches / EstimateConstants.InchesPerFoot) / EstimateConstants.CubicFeetPerCubicYard * geometry.Multiplier;
                    }
                    else
                    {
                        geometry.TotalMeasuredQty = rectArea * geometry.Multiplier;
                    }

                    break;
                // Any other annotation type leaves the geometry unchanged.
                default:
                    break;
            }
        }
        catch
        {
            // Silently handle calculation errors
        }
    }

    /// <summary>
    /// A zero or negative denominator yields zero, which makes the scaling helpers below return
    /// zero instead of dividing.
    /// </summary>
    private static double CalculateRatioFloat(double numerator, double denominator) =>
        denominator > 0 ? numerator / denominator : 0;

    /// <summary>
    /// Paper inches divided by (ratio * inches per foot) gives real feet. With ratio 1/48 and 12
    /// inches per foot, 1 paper inch becomes 1 / 0.25 = 4 feet, matching a 1/4" = 1' scale.
    /// </summary>
    private static double ScaledFeet(double inches, double ratioFloat) =>
        ratioFloat == 0 ? 0 : inches / (ratioFloat * EstimateConstants.InchesPerFoot);

    /// <summary>
    /// Area scales by the square of the linear factor; at a 1/4" = 1' scale, 1 square paper inch
    /// becomes 16 square feet.
    /// </summary>
    private static double ScaledSqFeet(double squareInches, double ratioFloat)
    {
        if (ratioFloat == 0) return 0;
        var inchesPerFoot = ratioFloat * EstimateConstants.InchesPerFoot;
        return squareInches / (inchesPerFoot * inchesPerFoot);
    }

    /// <summary>
    /// Invalid input or any exception during parsing or measurement yields (0, 0), and a
    /// non-polygon WKT yields zero for both values.
    /// </summary>
    public static (double area, double perimeter) CalculatePolygonMeasurements(SmartPathGeometry geometry)
    {
        if (!IsValidForCalculation(geometry))
            return (0, 0);

        try
        {
            var renderwell = ParseAndScaleGeometry(geometry);

            // Calculate area and perimeter in inches/inches²
            var areaInInches = CalculateAreaFromGeometry(renderwell);
            var perimeterInInches = CalculatePerimeterFromGeometry(renderwell);

            var ratioFloat = CalculateRatioFloat(geometry.ScaleNumerator, geometry.ScaleDenominator);

            // Convert to real-world units (feet/square feet)
            var scaledArea = ScaledSqFeet(areaInInches, ratioFloat);
            var scaledPerimeter = ScaledFeet(perimeterInInches, ratioFloat);

            return (scaledArea, scaledPerimeter);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Returns zero feet for invalid input, a failed parse, or a geometry that is neither a
    /// polyline nor a line string.
    /// </summary>
    public static double CalculatePolylineMeasurements(SmartPathGeometry geometry)
    {
        if (!IsValidForCalculation(geometry))
            return 0;

        try
        {
            var renderwell = ParseAndScaleGeometry(geometry);

            // Calculate length in inches
            var lengthInInches = CalculateLengthFromGeometry(renderwell);

            var ratioFloat = CalculateRatioFloat(geometry.ScaleNumerator, geometry.ScaleDenominator);

            // Convert to real-world units (feet)
            return ScaledFeet(lengthInInches, ratioFloat);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Only polygons are measured; width and height are converted with the same scale ratio as the
    /// lengths.
    /// </summary>
    public static (double width, double height) CalculateRectangleMeasurements(SmartPathGeometry geometry)
    {
        if (!IsValidForCalculation(geometry))
            return (0, 0);

        try
        {
            var renderwell = ParseAndScaleGeometry(geometry);

            // Try to cast to Polygon first
            if (renderwell is Polygon polygon)
            {
                var (widthInInches, heightInInches) = CalculateRectangleDimensions(polygon);
                var ratioFloat = CalculateRatioFloat(geometry.ScaleNumerator, geometry.ScaleDenominator);
                return (
                    ScaledFeet(widthInInches, ratioFloat),
                    ScaledFeet(heightInInches, ratioFloat)
                );
            }

            // If not a polygon, return (0, 0)
            return (0, 0);
        }
        catch
        {
            return (0, 0);
        }
    }

    private static double CalculateAreaFromGeometry(IWellknown geometry) =>
        geometry is Polygon polygon ? CalculatePolygonArea(polygon) : 0;

    private static double CalculatePerimeterFromGeometry(IWellknown geometry) =>
        geometry is Polygon polygon ? CalculatePolygonPerimeter(polygon) : 0;

    /// <summary>
    /// A Polyline is matched before the general ILineString case. Any other line string is measured
    /// as one segment, and everything else counts as zero.
    /// </summary>
    private static double CalculateLengthFromGeometry(IWellknown geometry) =>
        geometry switch
        {
            Polyline polyline => CalculatePolylineLength(polyline),
            ILineString segment => CalculateSegmentLength(segment),
            _ => 0
        };

    /// <summary>
    /// Each exterior segment adds its signed ring area and each interior segment subtracts its
    /// absolute area. The absolute value at the end makes the result independent of winding
    /// direction.
    /// </summary>
    private static double CalculatePolygonArea(Polygon polygon)
    {
        double totalArea = 0;

        foreach (var exteriorSegment in polygon.ExteriorRing)
        {
            var points = exteriorSegment.GetPoints();
            totalArea += CalculateRingArea(points);
        }

        foreach (var interiorRing in polygon.InteriorRings)
        {
            foreach (var interiorSegment in interiorRing)
            {
                var points = interiorSegment.GetPoints();
                totalArea -= Math.Abs(CalculateRingArea(points));
            }
        }

        return Math.Abs(totalArea);
    }

    private static double CalculateRingArea(List<Point> points)
    {
        if (points.Count < 3) return 0;

        double area = 0;
        // The loop pairs each point with the next and does not wrap from last to first. It
        // therefore matches the shoelace formula when the point list repeats its first point at
        // the end, as closed WKT rings do. For (0,0),(2,0),(2,2),(0,2),(0,0) the terms are 0, 4, 4
        // and 0, giving 8 / 2 = 4.
        for (int i = 0; i < points.Count - 1; i++)
        {
            area += (double)(points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y);
        }

        return area / 2.0;
    }

    /// <summary>
    /// Only the exterior ring is summed, so the edges of holes add nothing to the perimeter.
    /// </summary>
    private static double CalculatePolygonPerimeter(Polygon polygon)
    {
        double perimeter = 0;

        foreach (var segment in polygon.ExteriorRing)
        {
            perimeter += CalculateSegmentLength(segment);
        }

        return perimeter;
    }

    private static double CalculatePolylineLength(Polyline polyline)
    {
        double length = 0;

        foreach (var segment in polyline.Segments)
        {
            length += CalculateSegmentLength(segment);
        }

        return length;
    }

    private static double CalculateSegmentLength(ILineString segment) =>
        segment switch
        {
            Line line => CalculateLineLength(line),
            CircularCurve curve => CalculateArcLength(curve),
            _ => 0
        };

    /// <summary>
    /// Sums straight distances between consecutive points; a line with fewer than two points has
    /// zero length.
    /// </summary>
    private static double CalculateLineLength(Line line)
    {
        var points = line.GetPoints();
        double length = 0;

        for (int i = 0; i < points.Count - 1; i++)
        {
            length += CalculateDistance(points[i], points[i + 1]);
        }

        return length;
    }

    private static double CalculateDistance(Point p1, Point p2)
    {
        // Point coordinates are converted to double before the arithmetic.
        var dx = (double)(p2.X - p1.X);
        var dy = (double)(p2.Y - p1.Y);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The arc is defined by three points: start, a point on the arc, and end. Any points after the
    /// third are ignored, and fewer than three give zero.
    /// </summary>
    private static double CalculateArcLength(CircularCurve curve)
    {
        var points = curve.GetPoints();
        if (points.Count < 3) return 0;

        var start = points[0];
        var middle = points[1];
        var end = points[2];

        // Calculate radius from the three points
        var a = CalculateDistance(start, middle);
        var b = CalculateDistance(middle, end);
        var c = CalculateDistance(start, end);

        // Using the formula for circumradius
        var s = (a + b + c) / 2;
        // Heron's formula gives the triangle's area. Zero means the three points lie on a straight
        // line, so the chord length is returned as a straight segment.
        var area = Math.Sqrt(s * (s - a) * (s - b) * (s - c));

        if (area == 0) return c; // Points are collinear

        var radius = (a * b * c) / (4 * area);
        // Asin only returns angles up to π, so this is the minor-arc angle; an acute angle at the
        // middle point means the arc runs the major way around.
        var centralAngle = 2 * Math.Asin(Math.Min(1.0, c / (2 * radius)));
        if (a * a + b * b > c * c) centralAngle = 2 * Math.PI - centralAngle;

        // For start (1,0), middle (0,1) and end (-1,0), a and b are sqrt(2), c is 2 and the
        // triangle area is 1. That gives radius 1 and central angle 2 * asin(1) = pi, so the
        // length is pi. a² + b² equals c² there, so no major-arc switch occurs.
        return radius * centralAngle;
    }

    /// <summary>
    /// Treats the first three points of the first exterior segment as consecutive corners. Width is
    /// the first edge and height the second, and fewer than four points give (0, 0).
    /// </summary>
    private static (double width, double height) CalculateRectangleDimensions(Polygon polygon)
    {
        if (polygon.ExteriorRing.Count == 0) return (0, 0);

        var exteriorPoints = polygon.ExteriorRing[0].GetPoints();
        if (exteriorPoints.Count < 4) return (0, 0);

        // For a rectangle, we can calculate width and height from the first two points
        var width = CalculateDistance(exteriorPoints[0], exteriorPoints[1]);
        var height = CalculateDistance(exteriorPoints[1], exteriorPoints[2]);

        return (width, height);
    }

    #endregion
}
