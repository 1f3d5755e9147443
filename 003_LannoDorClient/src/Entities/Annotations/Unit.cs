using System.Globalization;
using System.Text.RegularExpressions;

namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// A measured quantity in real-world units. Lengths in pixels of the (upscaled) document become
/// real lengths through the calibration ratio: real = pixels / upscale * ratio, in meters for the
/// metric system and in inches otherwise; areas and volumes use the ratio squared and cubed.
/// </summary>
public class Unit
{
    private const decimal InchesPerFoot = 12m;

    private Unit(decimal value, decimal ratio, UnitType unitType, UnitList unitList, MeasureType measureType, int fractionPrecision)
    {
        Value = value;
        Ratio = ratio;
        UnitType = unitType;
        UnitList = unitList;
        MeasureType = measureType;
        FractionPrecision = fractionPrecision <= 0 ? 1 : fractionPrecision;
    }

    /// <summary>
    /// The quantity in meters (m², m³) for the metric system, in inches (in², in³) otherwise.
    /// </summary>
    public decimal Value { get; }

    public decimal AbsoluteValue => Math.Abs(Value);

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
        decimal upscale, int fractionPrecision = 128)
    {
        var scale = ratio / (upscale == 0 ? 1 : upscale);
        var power = measureType switch
        {
            MeasureType.Surface => 2,
            MeasureType.Volume => 3,
            _ => 1,
        };
        var value = pixels;
        for (var i = 0; i < power; i++)
            value *= scale;
        return new Unit(value, ratio, unitType, unitList, measureType, fractionPrecision);
    }

    /// <summary>
    /// The ratio that makes a calibration line of measuredPixels as long as the typed distance
    /// (major plus minor unit, e.g. 10 ft 6 in or 3 m 20 cm). An unreadable value counts as 0.
    /// </summary>
    public static Unit FromManualCalibration(double measuredPixels, UnitList majorUnit, string majorValue,
        UnitList minorUnit, string minorValue, decimal upscale)
    {
        var real = ParseNumber(majorValue) * BaseFactor(majorUnit) + ParseNumber(minorValue) * BaseFactor(minorUnit);
        var unitType = majorUnit is UnitList.Feet or UnitList.Inch ? UnitType.Architecture : UnitType.Metric;
        var pixels = (decimal)measuredPixels / (upscale == 0 ? 1 : upscale);
        var ratio = pixels == 0 ? 0 : real / pixels;
        return new Unit(real, ratio, unitType, majorUnit, MeasureType.Length, 128);
    }

    /// <summary>
    /// Reads a typed length (metric: "2.5" or "2,5m"; otherwise feet and inches such as 10' 6 1/2",
    /// 6" or a bare number of feet) and gives the pixels it spans at ratio 1. False when the text
    /// is not a length.
    /// </summary>
    public static bool ParseLength(string text, UnitType unitType, decimal ratio, decimal upscale, out decimal pixelsAtRatio1)
    {
        pixelsAtRatio1 = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        decimal real;
        if (unitType == UnitType.Metric)
        {
            var metric = Regex.Match(text.Trim(), @"^([0-9]*[.,]?[0-9]*)\s*m?$");
            if (!metric.Success || !TryParseNumber(metric.Groups[1].Value, out real))
                return false;
        }
        else if (!TryParseFeetAndInches(text, out real))
        {
            return false;
        }

        pixelsAtRatio1 = real * (upscale == 0 ? 1 : upscale);
        return true;
    }

    /// <summary>
    /// The total of a group of measures: the included values added, the excluded ones (openings)
    /// taken away. Each value is already real, so the total carries ratio 1. Null when there is
    /// nothing to add.
    /// </summary>
    public static Unit SumOfValuesForRatio1(IEnumerable<Unit> included, IEnumerable<Unit> excluded)
    {
        var includedUnits = included?.Where(u => u != null).ToArray() ?? [];
        var excludedUnits = excluded?.Where(u => u != null).ToArray() ?? [];
        var first = includedUnits.FirstOrDefault() ?? excludedUnits.FirstOrDefault();
        if (first == null)
            return null;

        var total = includedUnits.Sum(u => u.Value) - excludedUnits.Sum(u => u.Value);
        return new Unit(total, 1m, first.UnitType, first.UnitList, first.MeasureType, first.FractionPrecision);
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
            return Value.ToString("0.##", CultureInfo.CurrentCulture) + suffix;
        }

        return MeasureType switch
        {
            MeasureType.Surface => (Value / (InchesPerFoot * InchesPerFoot)).ToString("0.##", CultureInfo.CurrentCulture) + " sq ft",
            MeasureType.Volume => (Value / (InchesPerFoot * InchesPerFoot * InchesPerFoot)).ToString("0.##", CultureInfo.CurrentCulture) + " cu ft",
            _ => FormatLength(),
        };
    }

    public override string ToString() => AsString();

    /// <summary>
    /// Feet and inches (10' 6 1/2"), or inches only for UnitList.Inch.
    /// </summary>
    private string FormatLength()
    {
        var negative = Value < 0;
        var totalSteps = (long)Math.Round(Math.Abs(Value) * FractionPrecision, MidpointRounding.AwayFromZero);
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
