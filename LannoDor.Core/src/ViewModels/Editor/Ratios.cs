using System.Globalization;
using System.Text;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Editor
{
    /// <summary>
    /// The drawing scales offered for measuring: one drawing length to one real length, both in
    /// the same unit (meters for metric, inches for imperial). A scale's Ratio is reality divided
    /// by drawing, so 1:100 has the ratio 100 and 1/8" = 1'-0" the ratio 96. The drawing length is
    /// the one on the sheet, page units turned into inches by the document's resolution (Unit.From).
    /// </summary>
    public static class Ratios
    {
        /// <summary>
        /// Common metric denominators that the generated steps of the scale list skip.
        /// </summary>
        public static readonly decimal[] MetricScalesDenominatorExceptions = { 1250, 125, 75, 25, 5, 2, 1 };

        /// <summary>
        /// Architectural scales: drawing inches to one foot (12 inches).
        /// </summary>
        public static readonly decimal[,] ImperialScalesArchitecture =
        {
            { 1m / 32, 12 }, { 1m / 16, 12 }, { 3m / 32, 12 }, { 1m / 8, 12 }, { 3m / 16, 12 }, { 1m / 4, 12 },
            { 3m / 8, 12 }, { 1m / 2, 12 }, { 3m / 4, 12 }, { 1, 12 }, { 3m / 2, 12 }, { 3, 12 }
        };

        /// <summary>
        /// Engineering scales: one inch to 10 to 100 feet, in inches.
        /// </summary>
        public static readonly decimal[,] ImperialScalesEngineering =
        {
            { 1, 120 }, { 1, 240 }, { 1, 360 }, { 1, 480 }, { 1, 600 }, { 1, 720 }, { 1, 1200 }
        };

        /// <summary>
        /// Map scales: one inch to 200 to 2000 feet, in inches.
        /// </summary>
        public static readonly decimal[,] ImperialScalesMap =
        {
            { 1, 2400 }, { 1, 6000 }, { 1, 12000 }, { 1, 24000 }
        };

        private const string SuperscriptDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        private const string SubscriptDigits = "₀₁₂₃₄₅₆₇₈₉";
        private const char FractionSlash = '⁄';

        /// <summary>
        /// Turns the superscript and subscript digits of a fraction written with indices
        /// (¹⁄₈) back into plain numbers (1/8).
        /// </summary>
        public static string ReplaceIndicesToNumbers(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                var super = SuperscriptDigits.IndexOf(c);
                var sub = SubscriptDigits.IndexOf(c);
                if (super >= 0)
                    builder.Append((char)('0' + super));
                else if (sub >= 0)
                    builder.Append((char)('0' + sub));
                else if (c == FractionSlash)
                    builder.Append('/');
                else
                    builder.Append(c);
            }

            return builder.ToString();
        }

        private static string ToIndices(long value, string digits)
            => new string(value.ToString().Select(d => digits[d - '0']).ToArray());

        /// <summary>
        /// Writes inches as a whole number and a fraction with a power-of-two denominator, e.g.
        /// 1.5 as "1 1/2" (or "1 ¹⁄₂" with indices).
        /// </summary>
        private static string FormatInches(decimal inches, bool withIndices)
        {
            var whole = (long)Math.Floor(inches);
            var rest = inches - whole;
            if (rest == 0)
                return whole.ToString();

            long denominator = 2;
            while (denominator < 64 && rest * denominator != Math.Floor(rest * denominator))
                denominator *= 2;
            var numerator = (long)Math.Round(rest * denominator);

            var fraction = withIndices
                ? ToIndices(numerator, SuperscriptDigits) + FractionSlash + ToIndices(denominator, SubscriptDigits)
                : $"{numerator}/{denominator}";
            return whole == 0 ? fraction : $"{whole} {fraction}";
        }

        private static string FormatNumber(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        public class RatioModel : MvxNotifyPropertyChanged
        {
            private bool _selected;

            public RatioModel(decimal drawing, decimal reality, UnitType unitType, decimal? selectedRatio, bool isArchitecture = false)
            {
                Drawing = drawing;
                Reality = reality;
                UnitType = unitType;
                IsArchitecture = isArchitecture;
                Ratio = drawing == 0 ? 0 : reality / drawing;
                _selected = selectedRatio.HasValue && selectedRatio.Value == Ratio;
                Display = GetDisplay(false);
                DisplayIndice = GetDisplay(true);
            }

            private RatioModel(string header)
            {
                IsHeader = true;
                Display = header;
                DisplayIndice = header;
            }

            public decimal Drawing { get; }

            public decimal Reality { get; }

            /// <summary>
            /// Reality divided by drawing: 100 for 1:100.
            /// </summary>
            public decimal Ratio { get; }

            public UnitType UnitType { get; set; }

            /// <summary>
            /// Architectural scales show the drawing inches as a fraction to one foot.
            /// </summary>
            public bool IsArchitecture { get; }

            /// <summary>
            /// A section title of the list, not a scale that can be picked.
            /// </summary>
            public bool IsHeader { get; }

            public string Display { get; }

            /// <summary>
            /// The display text with fractions written in superscript and subscript digits.
            /// </summary>
            public string DisplayIndice { get; }

            public bool Selected
            {
                get => _selected;
                set => SetProperty(ref _selected, value);
            }

            private string GetDisplay(bool withIndices)
            {
                if (UnitType == UnitType.Metric)
                {
                    return Drawing == 1
                        ? $"1 : {FormatNumber(Reality)}"
                        : $"{FormatNumber(Drawing)} : {FormatNumber(Reality)}";
                }

                if (IsArchitecture)
                {
                    var feet = (long)Math.Floor(Reality / EstimateConstants.InchesPerFoot);
                    var inches = Reality - feet * EstimateConstants.InchesPerFoot;
                    return $"{FormatInches(Drawing, withIndices)}\" = {feet}'-{FormatNumber(inches)}\"";
                }

                return $"{FormatInches(Drawing, withIndices)}\" = {FormatNumber(Reality / EstimateConstants.InchesPerFoot)}'";
            }

            public static RatioModel CreateHeader(string header) => new(header);

            /// <summary>
            /// The scale of a stored calibration: the standard scale with that ratio when there is
            /// one, else one drawing unit to the ratio. No ratio, or one of zero or less, gives null.
            /// </summary>
            public static RatioModel? FromCalibrationRatioAndUnitType(decimal? calibrationRatio, UnitType? unitType)
            {
                if (calibrationRatio is not > 0)
                    return null;

                var ratio = calibrationRatio.Value;
                var type = unitType ?? default;
                if (type != UnitType.Metric)
                {
                    var standard = Find(ImperialScalesArchitecture, ratio, type, true)
                                   ?? Find(ImperialScalesEngineering, ratio, type, false)
                                   ?? Find(ImperialScalesMap, ratio, type, false);
                    if (standard != null)
                        return standard;
                }

                return new RatioModel(decimal.One, ratio, type, ratio);
            }

            private static RatioModel? Find(decimal[,] scales, decimal ratio, UnitType unitType, bool isArchitecture)
            {
                for (int i = 0; i < scales.GetLength(0); i++)
                {
                    if (scales[i, 1] / scales[i, 0] == ratio)
                        return new RatioModel(scales[i, 0], scales[i, 1], unitType, ratio, isArchitecture);
                }

                return null;
            }

            /// <summary>
            /// Headers and ratios of zero or less are no scale, so they become null.
            /// </summary>
            public static RatioModel? NullifyRatioIfInvalid(RatioModel? ratio)
                => ratio is null || ratio.IsHeader || ratio.Ratio <= 0 ? null : ratio;
        }
    }
}
