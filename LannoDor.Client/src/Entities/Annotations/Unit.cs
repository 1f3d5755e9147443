using System.Globalization;
using System.Text.RegularExpressions;

namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// A measured quantity. Page units become drawing inches by the document's upscale and resolution
/// (page units per inch), as the takeoff geometries' coordinates do by the document's XRes and
/// YRes; the ratio (reality divided by drawing) then makes them real, in meters for the metric
/// system and in inches otherwise. Areas and volumes use the factors squared and cubed.
/// </summary>
public class Unit
{
    private const decimal InchesPerFoot = 12m;
    private const decimal MetersPerInch = 0.0254m;

    private Unit(decimal value, decimal realValue, decimal ratio, UnitType unitType, UnitList unitList, MeasureType measureType, int fractionPrecision)
    {
        Value = value;
        RealValue = realValue;
        Ratio = ratio;
        UnitType = unitType;
        UnitList = unitList;
        MeasureType = measureType;
        FractionPrecision = fractionPrecision <= 0 ? 1 : fractionPrecision;
    }

    /// <summary>
    /// The quantity on the drawing, whatever the ratio: in inches (in², in³).
    /// </summary>
    public decimal Value { get; }

    public decimal AbsoluteValue => Math.Abs(Value);

    /// <summary>
    /// The real quantity at the ratio: in meters (m², m³) for the metric system, in inches (in², in³)
    /// otherwise; 0 without a ratio.
    /// </summary>
    public decimal RealValue { get; }

    public decimal Ratio { get; }

    public UnitType UnitType { get; }

    public UnitList UnitList { get; }

    public MeasureType MeasureType { get; }

    /// <summary>
    /// Inches are shown to the nearest 1/FractionPrecision.
    /// </summary>
    public int FractionPrecision { get; }

    private bool IsMetric => UnitType == UnitType.Metric;

    public static Unit From(decimal pixels, decimal ratio, UnitType unitType, UnitList unitList, MeasureType measureType,
        decimal upscale, decimal resolution, int fractionPrecision = 128)
    {
        var inchesPerPixel = 1 / ((upscale == 0 ? 1 : upscale) * (resolution == 0 ? 1 : resolution));
        var realPerInch = ratio > 0 ? ratio * (unitType == UnitType.Metric ? MetersPerInch : 1) : 0;
        var power = measureType switch
        {
            MeasureType.Surface => 2,
            MeasureType.Volume => 3,
            _ => 1,
        };
        var value = pixels;
        var realValue = pixels;
        for (var i = 0; i < power; i++)
        {
            value *= inchesPerPixel;
            realValue *= inchesPerPixel * realPerInch;
        }
        return new Unit(value, realValue, ratio, unitType, unitList, measureType, fractionPrecision);
    }

    /// <summary>
    /// The ratio that makes a calibration line as long as the typed distance (major plus minor unit,
    /// e.g. 10 ft 6 in or 3 m 20 cm). measuredInches is the line's length on the drawing, the Value
    /// of its perimeter, which has already taken the upscale into account. An unreadable value
    /// counts as 0.
    /// </summary>
    public static Unit FromManualCalibration(double measuredInches, UnitList majorUnit, string majorValue,
        UnitList minorUnit, string minorValue, decimal upscale)
    {
        var real = ParseNumber(majorValue) * BaseFactor(majorUnit) + ParseNumber(minorValue) * BaseFactor(minorUnit);
        var unitType = majorUnit is UnitList.Feet or UnitList.Inch ? UnitType.Architecture : UnitType.Metric;
        var drawing = (decimal)measuredInches * (unitType == UnitType.Metric ? MetersPerInch : 1);
        var ratio = drawing == 0 ? 0 : real / drawing;
        return new Unit((decimal)measuredInches, real, ratio, unitType, majorUnit, MeasureType.Length, 128);
    }

    /// <summary>
    /// Reads a typed length (metric: "2.5" or "2,5m"; otherwise feet and inches such as 10' 6 1/2",
    /// 6" or a bare number of feet) and gives the pixels that From reads as that length at the ratio.
    /// False when the text is not a length.
    /// </summary>
    public static bool ParseLength(string text, UnitType unitType, decimal ratio, decimal upscale, decimal resolution, out decimal pixels)
    {
        pixels = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        decimal real;
        if (unitType == UnitType.Metric)
        {
            var metric = Regex.Match(text.Trim(), @"^([0-9]*[.,]?[0-9]*)\s*m?$");
            if (!metric.Success || !TryParseNumber(metric.Groups[1].Value, out real))
                return false;
            real /= MetersPerInch;
        }
        else if (!TryParseFeetAndInches(text, out real))
        {
            return false;
        }

        pixels = real / (ratio > 0 ? ratio : 1) * (upscale == 0 ? 1 : upscale) * (resolution == 0 ? 1 : resolution);
        return true;
    }

    /// <summary>
    /// The total of a group of measures: the included values added, the excluded ones (openings)
    /// taken away. Each measure is made real at its own ratio first, so the total carries ratio 1.
    /// Null when there is nothing to add.
    /// </summary>
    public static Unit SumOfValuesForRatio1(IEnumerable<Unit> included, IEnumerable<Unit> excluded)
    {
        var includedUnits = included?.Where(u => u != null).ToArray() ?? [];
        var excludedUnits = excluded?.Where(u => u != null).ToArray() ?? [];
        var first = includedUnits.FirstOrDefault() ?? excludedUnits.FirstOrDefault();
        if (first == null)
            return null;

        var total = includedUnits.Sum(u => u.Value) - excludedUnits.Sum(u => u.Value);
        var realTotal = includedUnits.Sum(u => u.RealValue) - excludedUnits.Sum(u => u.RealValue);
        return new Unit(total, realTotal, 1m, first.UnitType, first.UnitList, first.MeasureType, first.FractionPrecision);
    }

    public string AsString()
    {
        if (IsMetric)
        {
            var suffix = MeasureType switch
            {
                MeasureType.Surface => " m²",
                MeasureType.Volume => " m³",
                _ => " m",
            };
            return RealValue.ToString("0.##", CultureInfo.CurrentCulture) + suffix;
        }

        return MeasureType switch
        {
            MeasureType.Surface => (RealValue / (InchesPerFoot * InchesPerFoot)).ToString("0.##", CultureInfo.CurrentCulture) + " sq ft",
            MeasureType.Volume => (RealValue / (InchesPerFoot * InchesPerFoot * InchesPerFoot)).ToString("0.##", CultureInfo.CurrentCulture) + " cu ft",
            _ => FormatLength(),
        };
    }

    public override string ToString() => AsString();

    /// <summary>
    /// Feet and inches (10' 6 1/2"), or inches only for UnitList.Inch.
    /// </summary>
    private string FormatLength()
    {
        var negative = RealValue < 0;
        var totalSteps = (long)Math.Round(Math.Abs(RealValue) * FractionPrecision, MidpointRounding.AwayFromZero);
        var wholeInches = totalSteps / FractionPrecision;
        var fraction = totalSteps % FractionPrecision;
        var feet = UnitList == UnitList.Inch ? 0 : wholeInches / (long)InchesPerFoot;
        var inches = UnitList == UnitList.Inch ? wholeInches : wholeInches % (long)InchesPerFoot;

        var inchText = inches.ToString(CultureInfo.InvariantCulture);
        if (fraction != 0)
        {
            var divisor = Gcd(fraction, FractionPrecision);
            inchText += $" {fraction / divisor}/{FractionPrecision / divisor}";
        }

        var text = UnitList == UnitList.Inch ? $"{inchText}\"" : $"{feet}' {inchText}\"";
        return negative ? "-" + text : text;
    }

    private static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// How many meters (metric) or inches (imperial) one of the unit is.
    /// </summary>
    private static decimal BaseFactor(UnitList unit) => unit switch
    {
        UnitList.Centimeters => 0.01m,
        UnitList.Feet => InchesPerFoot,
        _ => 1m,
    };

    private static decimal ParseNumber(string text) => TryParseNumber(text, out var value) ? value : 0;

    private static bool TryParseNumber(string text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        return decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseFeetAndInches(string text, out decimal inches)
    {
        inches = 0;
        var match = Regex.Match(text.Trim(),
            @"^(?:(?<feet>\d+(?:\s+\d+/\d+|/\d+)?)\s*(?<fmark>['`’])?)?[-\s]*(?:(?<inches>\d*(?:\s*\d+/\d+)?)\s*(?<imark>[""”])?)?$");
        if (!match.Success)
            return false;

        var feetText = match.Groups["feet"].Value;
        var inchesText = match.Groups["inches"].Value.Trim();
        var hasFeetMark = match.Groups["fmark"].Success;
        var hasInchMark = match.Groups["imark"].Success;

        if (!hasFeetMark && hasInchMark && string.IsNullOrEmpty(inchesText))
        {
            // Only inches were typed, e.g. 6".
            inchesText = feetText;
            feetText = string.Empty;
        }

        if (!TryParseMixed(feetText, out var feet) || !TryParseMixed(inchesText, out var extraInches))
            return false;
        if (string.IsNullOrEmpty(feetText) && string.IsNullOrEmpty(inchesText))
            return false;

        inches = feet * InchesPerFoot + extraInches;
        return true;
    }

    /// <summary>
    /// A whole number with an optional fraction ("6", "6 1/2", "1/2"); empty reads as 0.
    /// </summary>
    private static bool TryParseMixed(string text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        foreach (var part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces = part.Split('/');
            if (pieces.Length == 2)
            {
                if (!decimal.TryParse(pieces[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numerator)
                    || !decimal.TryParse(pieces[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var denominator)
                    || denominator == 0)
                    return false;
                value += numerator / denominator;
            }
            else if (decimal.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            {
                value += whole;
            }
            else
            {
                return false;
            }
        }
        return true;
    }
}
