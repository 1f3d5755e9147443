/*
 * Wraps one smart path item in an annotation view model. The item is either a note
 * (SmartPathAnnotation) or a measured geometry (SmartPathGeometry), chosen by which constructor is
 * used. Its WKT geometry is parsed, scaled to DocumentSize and flattened into a single stroke used
 * for hit testing and drawing. Members pick one source or the other by AnnotationType. Note
 * members read SmartPathAnnotation and FreeHand members read SmartPathGeometry, so calling a
 * member for the other kind reads a null source. Length and thickness helpers convert between page
 * pixels and real-world units. They use the source's resolution and ScaleRatio, and the ratio of
 * DocumentSize.Width to the source's DocumentWidth.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Helpers.Geometries;
using LannoDor.Core.ViewModels.Annotations;
using AnnotationType = LannoDor.Client.Entities.Annotations.AnnotationType;
namespace LannoDor.Core.ViewModels.Editor;
public class SmartPathAnnotationViewModel : AnnotationViewModel
{
    private const int InchesPerFoot = 12;
    private const double MillimeterPerInch = 25.4;
    private const double CloudStrokeCapInPagePixels = 25;
    private const double CloudScallopRadiusCapInPagePixels = 64;
    private const double ArrowStrokeInPagePixels = 4;
    private const double ArrowStrokeCapInPagePixels = 12;
    private const double ArrowHeadLengthInPagePixels = 28;
    private const double ArrowHeadLengthCapInPagePixels = 72;
    private const double LegacyCloudStrokeCap = 12;
    private const double CloudScallopRadiusInPagePixels = 15;
    private const double MinimumStrokeThickness = 1;
    private const float MinimumNotationTouchDiameter = 50;
    private readonly bool _canShowSegmentInfo;
    private SmartPathAnnotation _smartPathAnnotation;
    private SmartPathGeometry _smartPathGeometry;
    private IWellknown _wellKnown;

    public SmartPathAnnotation SmartPathAnnotation
    {
        get => _smartPathAnnotation;
        set => SetProperty(ref _smartPathAnnotation, value);
    }

    public SmartPathGeometry SmartPathGeometry
    {
        get => _smartPathGeometry;
        set => SetProperty(ref _smartPathGeometry, value);
    }

    public override IWellknown WellKnown
    {
        get => _wellKnown;
        set => SetProperty(ref _wellKnown, value);
    }

    public override bool IsVisible
    {
        get
        {
            if (IsHiddenByFilter)
            {
                return false;
            }

            // With no layer the result is true. With a layer, it follows the layer's IsVisible.
            return Layer?.IsVisible ?? Layer == null;
        }
    }

    public Guid TakeoffSnapshotId
    {
        get
        {
            return AnnotationType == AnnotationType.Note ? SmartPathAnnotation.TakeoffSnapshotId : SmartPathGeometry.TakeoffSnapshotId;
        }
    }
    public Guid ViewportId
    {
        get
        {
            return AnnotationType == AnnotationType.Note ? SmartPathAnnotation.ViewportId : SmartPathGeometry.ViewportId;
        }
    }

    public override bool CanMultiSelect => false;

    public override string LayerName { get; }

    public bool SmartPath3Enabled { get; }

    public SmartPathAnnotationViewModel(string layerName, SmartPathAnnotation source, Document document, bool smartPath3Enabled = false)
    {
        SmartPath3Enabled = smartPath3Enabled;
        // GetPoints reads DocumentSize, so Initialize runs before the geometry is parsed.
        Initialize(source, document);
        LayerName = layerName;
        SmartPathAnnotation = source;
        var points = GetPoints(Wellknown.Parse(source.GeometryWkt));
        Strokes = points != null ? [points] : null;
    }
    public SmartPathAnnotationViewModel(string layerName, SmartPathGeometry source, Document document, bool canShowSegmentInfo = false, bool smartPath3Enabled = false)
    {
        _canShowSegmentInfo = canShowSegmentInfo;
        SmartPath3Enabled = smartPath3Enabled;
        Initialize(source, document);
        LayerName = layerName;
        SmartPathGeometry = source;
        var points = GetPoints(Wellknown.Parse(source.GeometryWkt));
        Strokes = points != null ? [points] : null;
    }

    private Client.Entities.Annotations.Stroke GetPoints(IWellknown wkt)
    {
        // The scaled geometry is kept in WellKnown, so later readers see document-size
        // coordinates, not the raw WKT values.
        WellKnown = wkt = wkt.Scale((decimal)DocumentSize.Width, (decimal)DocumentSize.Height);
        var points = new List<Client.Entities.Annotations.Point>();
        if (wkt is Point)
        {
            // A point geometry gets four placeholder points, (0,0) to (3,3). They give
            // UpdateCountBoundingBoxWithSize the exact four-point stroke it needs to rewrite.
            AddDummyPoints(points, 4);
        }

        if (wkt is Polygon polygon)
        {
            // Exterior and interior ring points are joined into one flat list, so ring boundaries
            // are lost in the stroke.
            foreach (var ring in polygon.ExteriorRing)
            {
                var ringPoints = ring.GetPoints();
                var newPoints = ringPoints.Select(p => new Client.Entities.Annotations.Point((double)p.X, (double)p.Y)).ToArray();
                points.AddRange(newPoints);
            }

            foreach (var ringList in polygon.InteriorRings)
            {
                foreach (var ring in ringList)
                {
                    var ringPoints = ring.GetPoints();
                    var newPoints = ringPoints.Select(p => new Client.Entities.Annotations.Point((double)p.X, (double)p.Y)).ToArray();
                    points.AddRange(newPoints);
                }
            }
        }

        if (wkt is Polyline polyline)
        {
            foreach (var segment in polyline.Segments)
            {
                var segmentPoints = segment.GetPoints();
                var newPoints = segmentPoints.Select(p => new Client.Entities.Annotations.Point((double)p.X, (double)p.Y)).ToArray();
                points.AddRange(newPoints);
            }
        }

        if (wkt is GeometryCollection gc)
        {
            // Collection members are added by kind: line strings, then polygon exteriors, then
            // points. This is not their order in the collection, and polygon interiors are
            // skipped.
            foreach (var lineString in gc.Geometries.OfType<ILineString>())
            {
                var lineStringPoints = lineString.GetPoints();
                var newPoints = lineStringPoints.Select(p => new Client.Entities.Annotations.Point((double)p.X, (double)p.Y)).ToArray();
                points.AddRange(newPoints);
            }

            foreach (var polygonInCollection in gc.Geometries.OfType<Polygon>())
            {
                foreach (var ring in polygonInCollection.ExteriorRing)
                {
                    points.AddRange(ring.GetPoints().Select(p => new Client.Entities.Annotations.Point((double)p.X, (double)p.Y)));
                }
            }

            points.AddRange(gc.Geometries.OfType<Point>().Select(point => new Client.Entities.Annotations.Point((double)point.X, (double)point.Y)));
        }

        // An empty point list gives null, so the constructor sets Strokes to null instead of a
        // list holding an empty stroke.
        return points.Any() ? new Client.Entities.Annotations.Stroke([.. points]) : null;
    }

    public override bool HasPolylineBehavior => AnnotationType == AnnotationType.Polygon;

    public override bool IsArea => AnnotationType == AnnotationType.Polygon;

    public override void Move(Client.Entities.Annotations.Point delta)
    {
    }

    public override bool TouchBoundsAt(Client.Entities.Annotations.Point point, Client.Entities.Annotations.Rectangle otherBounds = null)
    {
        // The bounds are inflated only for the annotation's own RenderBoundingBox. A
        // caller-supplied rectangle is tested exactly as given.
        var bounds = otherBounds ?? RenderBoundingBox;
        var inflate = otherBounds != null ? 0 : GetTouchInflate(bounds);

        return bounds.Inflate(inflate).Intersects(point);
    }

    /// <summary>
    /// Returns the per-side padding that makes the smaller side reach about 50 screen units at the
    /// current Scale. Example: bounds 10×30 at Scale 2 give a visible size of 20 and a deficit of
    /// 30, so the padding is (int)(30/2/2) = 7. A non-positive Scale gives no padding.
    /// </summary>
    private int GetTouchInflate(Client.Entities.Annotations.Rectangle bounds)
    {
        if (Scale <= 0)
        {
            return 0;
        }

        var visibleDiameter = Math.Min(bounds.Width, bounds.Height) * Scale;
        var deficit = MinimumNotationTouchDiameter - visibleDiameter;
        return deficit <= 0 ? 0 : (int)(deficit / 2f / Scale);
    }

    public string GetDimensionLength()
    {
        // Only dimension notes have a length. Everything else yields an empty string.
        if (AnnotationType != AnnotationType.Note || SmartPathAnnotation.SmartPathAnnotationType != SmartPathAnnotationType.Dimension)
        {
            return string.Empty;
        }

        var wkt = Wellknown.Parse(SmartPathAnnotation.GeometryWkt);
        // Scaling uses the annotation's own DocumentWidth and DocumentHeight, not DocumentSize, so
        // the distance is in the source's pixels and matches DocumentXRes and DocumentYRes.
        wkt = wkt.Scale(SmartPathAnnotation.DocumentWidth, SmartPathAnnotation.DocumentHeight);

        if (wkt is GeometryCollection gc)
        {
            // Assumes the first two members of the collection are the two end points.
            var pointA = gc.Geometries[0] as Point;
            var pointB = gc.Geometries[1] as Point;

            var x = Math.Abs((double)(pointA.X - pointB.X));
            var y = Math.Abs((double)(pointA.Y - pointB.Y));


            var dimension = CalculateDimensionInFeet(x, y, SmartPathAnnotation.DocumentXRes, SmartPathAnnotation.DocumentYRes, SmartPathAnnotation.ScaleRatio);

            if (SmartPathAnnotation.IsMetric)
            {
                // Example: 2.3 ft × 12 × 25.4 = 701.04, which rounds up to "702mm".
                var convertedMeasurement = Math.Ceiling((dimension * InchesPerFoot) * MillimeterPerInch);
                return $"{convertedMeasurement}mm";
            }
            else
            {
                // Example: 2.3 ft gives 2 feet and 3.6 inches. The fraction 0.6 × 8 = 4.8 floors
                // to 4, the ½ character, so the text is 2'-3½".
                var feet = Math.Floor(dimension);
                double inches = InchesPerFoot * (dimension - feet);

                char fraction = GetFractionChar(inches);

                return $"{feet}'-{Math.Floor(inches)}{fraction}\"";
            }


        }

        return string.Empty;

    }

    public List<GeometrySegmentInfo> GetGeometrySegmentInfo()
    {
        if (!_canShowSegmentInfo)
        {
            return [];
        }

        if (AnnotationType != AnnotationType.FreeHand)
        {
            return [];
        }

        // Zero ScaleRatio, resolution or width would divide by zero in the pixel-to-feet
        // conversions, so such geometries report no segments.
        if (SmartPathGeometry.ScaleRatio == 0 || SmartPathGeometry.DocumentXRes == 0 || SmartPathGeometry.DocumentWidth == 0)
        {
            return [];
        }

        var goemetryForMeasurement = GetScaledGeometryWktForMeasurement();
        var geometryForRendering = GetScaledGeometryWktForRendering();

        // The measurement geometry is in source pixels and the rendering geometry is in
        // DocumentSize units. GetSegmentInfo receives both, and the lengths it returns are
        // formatted below.
        var segmentInfo = goemetryForMeasurement.GetSegmentInfo(geometryForRendering);

        foreach (var item in segmentInfo)
        {
            item.LengthInText = item.LengthInPixels > 0 ? FormatLengthFromPixels(item.LengthInPixels) : string.Empty;
        }

        return segmentInfo;
    }

    public Dictionary<string, string> GetGeometryPerimetersByRing()
    {
        if (!_canShowSegmentInfo)
        {
            return [];
        }

        var segmentInfo = GetGeometrySegmentInfo();
        if (!segmentInfo.Any())
        {
            return [];
        }

        // Segments are summed per ring, with null identifiers grouped under "Unknown". If no
        // segment has a ring identifier, a single "Total" entry holds the whole perimeter.
        var hasRingInfo = segmentInfo.Any(s => s.RingIdentifier != null);
        if (hasRingInfo)
        {
            return segmentInfo.GroupBy(s => s.RingIdentifier ?? "Unknown").ToDictionary(g => g.Key, g => FormatLengthFromPixels(g.Sum(s => s.LengthInPixels)));
        }

        return new()
        {
            ["Total"] = FormatLengthFromPixels(segmentInfo.Sum(s => s.LengthInPixels))
        };
    }

    /// <summary>
    /// ScaleRatio × DocumentXRes gives source pixels per real inch. The width is kept at no less
    /// than 2 source pixels, then rescaled to DocumentSize. Example: 6 in at 0.25 × 72 gives 108
    /// px, which becomes 54 when DocumentSize.Width is 1000 and DocumentWidth is 2000.
    /// </summary>
    private double GetVolume3DWidth()
    {
        if (AnnotationType != AnnotationType.FreeHand)
        {
            return 0;
        }

        var pixelToInchesInch = SmartPathGeometry.ScaleRatio * SmartPathGeometry.DocumentXRes;
        var lineWidth = Math.Max(2, SmartPathGeometry.WidthInInches * pixelToInchesInch);
        return lineWidth * DocumentSize.Width / SmartPathGeometry.DocumentWidth;
    }

    public double GetGeometryStrokeOpacity()
    {
        // Only cloud notes with SmartPath3Enabled are drawn at half opacity.
        if (SmartPath3Enabled && AnnotationType == AnnotationType.Note && SmartPathAnnotation?.SmartPathAnnotationType == SmartPathAnnotationType.Cloud)
        {
            return 0.5;
        }

        return 1;
    }

    /// <summary>
    /// The length shrinks as zoom grows but never exceeds the cap converted to model units. Example
    /// for an arrow stroke with equal widths: scale 0.25 gives min(16, 12) = 12, and scale 2 gives
    /// 2.
    /// </summary>
    private double ZoomRelativeLength(double pagePixelsAtUnitZoom, double capInPagePixels, double scale)
    {
        return Math.Min(pagePixelsAtUnitZoom / scale, ToModelUnits(capInPagePixels));
    }

    public double GetArrowStrokeThickness(double scale)
    {
        return ZoomRelativeLength(ArrowStrokeInPagePixels, ArrowStrokeCapInPagePixels, scale);
    }

    public double ToModelUnits(double pagePixels)
    {
        // Returns the value unchanged when there is no annotation source (as for geometry-based
        // instances) or either width is not positive.
        if (SmartPathAnnotation is not { DocumentWidth: > 0 } || DocumentSize.Width <= 0)
        {
            return pagePixels;
        }

        return pagePixels * DocumentSize.Width / SmartPathAnnotation.DocumentWidth;
    }

    public double GetFreehandStrokeThickness()
    {
        // A missing or non-positive line width falls back to 3, and the result is never below 1.
        var lineWidth = SmartPathAnnotation?.LineWidth > 0 ? SmartPathAnnotation.LineWidth : 3;
        return Math.Max(MinimumStrokeThickness, ToModelUnits(lineWidth));
    }

    public double GetCloudScallopRadius(double scale)
    {
        return ZoomRelativeLength(CloudScallopRadiusInPagePixels, CloudScallopRadiusCapInPagePixels, scale);
    }

    public double GetArrowHeadLength(double scale)
    {
        return ZoomRelativeLength(ArrowHeadLengthInPagePixels, ArrowHeadLengthCapInPagePixels, scale);
    }

    /// <summary>
    /// A missing or non-positive font size gives 0.
    /// </summary>
    public double AuthoredFontSizeInModelUnits => SmartPathAnnotation?.FontSize > 0
        ? ToModelUnits(SmartPathAnnotation.FontSize)
        : 0;

    public double GetGeometryStrokeThickness(double scale)
    {
        if (AnnotationType == AnnotationType.Note && SmartPathAnnotation.SmartPathAnnotationType == SmartPathAnnotationType.Cloud)
        {
            // With SmartPath3, the cap is 25 page pixels in model units. The legacy cap is a raw
            // 12 with no conversion.
            var capInPagePixels = SmartPath3Enabled ? ToModelUnits(CloudStrokeCapInPagePixels) : LegacyCloudStrokeCap;
            return Math.Min(6f / scale, capInPagePixels);
        }

        if (AnnotationType != AnnotationType.FreeHand)
        {
            return Math.Max(MinimumStrokeThickness, Thickness / scale);
        }

        if (SmartPathGeometry.ScaleRatio == 0 || SmartPathGeometry.DocumentXRes == 0)
        {
            // Without calibration, the thickness only thins when zoomed in. Thickness 4 at scale 2
            // gives 2, and at scale 0.5 it stays 4.
            return Thickness * Math.Min(1 / scale, 1);
        }

        double RealWorldMarkupLineWidth()
        {
            double pixelToInchesInch = SmartPathGeometry.ScaleRatio * SmartPathGeometry.DocumentXRes;
            return Math.Max(2, SmartPathGeometry.CustomLineWidth * pixelToInchesInch) * DocumentSize.Width / SmartPathGeometry.DocumentWidth;
        }

        // RealWorld uses CustomLineWidth and Volume3D uses WidthInInches, both converted from real
        // inches to DocumentSize units. Any other value falls back to zoom-thinned Thickness.
        return SmartPathGeometry.LineWidth switch
        {
            (int)LineWidth.RealWorld => RealWorldMarkupLineWidth(),
            (int)LineWidth.Volume3D => GetVolume3DWidth(),
            _ => Thickness * Math.Min(1 / scale, 1)
        };
    }

    public float GetCountSymbolCustomSize()
    {
        if (AnnotationType != AnnotationType.FreeHand)
        {
            return 0;
        }

        // Same conversion as the volume width: real inches to source pixels (at least 2), then
        // rescaled to DocumentSize.
        var pixelToInchesInch = SmartPathGeometry.ScaleRatio * SmartPathGeometry.DocumentXRes;
        var trueSize = (float)Math.Max(2, SmartPathGeometry.CustomSymbolTypeSize * pixelToInchesInch);
        return trueSize * DocumentSize.Width / SmartPathGeometry.DocumentWidth;
    }

    public float GetEstimateAreaHatchDistance(double distance)
    {
        if (AnnotationType != AnnotationType.FreeHand)
        {
            return 0;
        }

        // The distance is in real inches and is converted like the symbol size, with the same
        // 2-pixel floor.
        var pixelToInchesInch = SmartPathGeometry.ScaleRatio * SmartPathGeometry.DocumentXRes;
        var trueSize = (float)Math.Max(2, distance * pixelToInchesInch);
        return trueSize * DocumentSize.Width / SmartPathGeometry.DocumentWidth;
    }

    /// <summary>
    /// Rewrites the four placeholder corners into a rectangle centred on centerPoint, starting
    /// top-left and going clockwise. The half sizes are truncated, so a width of 11 becomes 10. Any
    /// stroke without exactly four points is left unchanged.
    /// </summary>
    public void UpdateCountBoundingBoxWithSize(Client.Entities.Annotations.Point centerPoint, float textWidth, float textHeight)
    {
        var points = Strokes.First().Points;
        if (points == null || !points.Any())
        {
            return;
        }

        if (points.Length != 4)
        {
            return;
        }

        var halfWidth = (int)(textWidth / 2);
        var halfHeight = (int)(textHeight / 2);

        points[0].Set(centerPoint.X - halfWidth, centerPoint.Y - halfHeight);
        points[1].Set(centerPoint.X + halfWidth, centerPoint.Y - halfHeight);
        points[2].Set(centerPoint.X + halfWidth, centerPoint.Y + halfHeight);
        points[3].Set(centerPoint.X - halfWidth, centerPoint.Y + halfHeight);
    }

    /// <summary>
    /// Treats the two points as opposite corners. The second point is moved to the first point plus
    /// the truncated text size.
    /// </summary>
    public void UpdateLegendBoundingBoxWithSize(float textWidth, float textHeight)
    {
        var points = Strokes.First().Points;
        if (points == null || !points.Any())
        {
            return;
        }

        if (points.Length != 2)
        {
            return;
        }

        points[1].Set(points[0].X + (int)textWidth, points[0].Y + (int)textHeight);
    }
    private static void AddDummyPoints(List<Client.Entities.Annotations.Point> points, int numberOfPoints)
    {
        for (int i = 0; i < numberOfPoints; i++)
        {
            points.Add(new Client.Entities.Annotations.Point(i, i));
        }
    }


    private IWellknown GetScaledGeometryWktForMeasurement()
    {
        var wkt = Wellknown.Parse(SmartPathGeometry.GeometryWkt);
        return wkt.Scale(SmartPathGeometry.DocumentWidth, SmartPathGeometry.DocumentHeight);
    }

    private IWellknown GetScaledGeometryWktForRendering()
    {
        var wkt = Wellknown.Parse(SmartPathGeometry.GeometryWkt);
        return wkt.Scale((decimal)DocumentSize.Width, (decimal)DocumentSize.Height);
    }

    /// <summary>
    /// Rounding to 12 inches carries into the next foot. Example: 2.99 ft gives 11.88 in, which
    /// rounds to 12 and yields "3'". Whole feet print without an inch part.
    /// </summary>
    private string FormatLengthFromPixels(double pixelLength)
    {
        var feet = ConvertPixelsToFeet(pixelLength);

        if (SmartPathGeometry.IsMetric)
        {
            var millimeters = Math.Ceiling(feet * InchesPerFoot * MillimeterPerInch);
            return $"{millimeters}mm";
        }

        var wholeFeet = Math.Floor(feet);
        var inches = InchesPerFoot * (feet - wholeFeet);

        if (Math.Round(inches) - InchesPerFoot == 0)
        {
            wholeFeet++;
            inches = 0;
        }

        if (Math.Round(inches) == 0)
        {
            return $"{wholeFeet}'";
        }

        return $"{wholeFeet}'-{Math.Round(inches)}\"";
    }

    private double ConvertPixelsToFeet(double pixelLength)
    {
        // The X and Y resolutions are averaged into pixels per foot. Example: 72 dpi at ratio 0.25
        // gives 216 px/ft, so 432 px is 2 ft.
        var averageResolution = (SmartPathGeometry.DocumentXRes + SmartPathGeometry.DocumentYRes) / 2.0;
        var inchesPerFoot = averageResolution * SmartPathGeometry.ScaleRatio * InchesPerFoot;
        return pixelLength / inchesPerFoot;
    }

    private char GetFractionChar(double n)
    {

        var emptyChar = '\0';
        var oneEightChar = '⅛';
        var oneFourChar = '¼';
        var threeEighthsChar = '⅜';
        var halfChar = '½';
        var fiveEighthsChar = '⅝';
        var threeFourthsChar = '¾';
        var sevenEighthsChar = '⅞';
        var fractions = new List<char> { emptyChar, oneEightChar, oneFourChar, threeEighthsChar, halfChar, fiveEighthsChar, threeFourthsChar, sevenEighthsChar };
        // The fractional part of the inches is floored to eighths. Below one eighth maps to '\0',
        // and the clamp keeps the index between 0 and 7.
        var fraction = n % 1;
        var index = (int)Math.Floor(fraction * 8);
        index = Math.Clamp(index, 0, 7);
        return fractions[index];
    }

    internal static double CalculateDimensionInFeet(double dimensionWidth, double dimensionHeight, int xRes, int yRes, double ratioFloat)
    {

        // Each axis uses its own resolution before the diagonal is taken. Example: at 72 dpi and
        // ratio 0.25, 648 px by 864 px is 3 ft by 4 ft, giving 5 ft.
        double xResInch = xRes * ratioFloat * InchesPerFoot;
        double yResInch = yRes * ratioFloat * InchesPerFoot;


        double convertedWidth = dimensionWidth / xResInch;
        double convertedHeight = dimensionHeight / yResInch;

        var result = Math.Sqrt(Math.Pow(convertedWidth, 2) + Math.Pow(convertedHeight, 2));
        return result;
    }
}
