/*
 * Builds the list of scale ratios offered for a unit system: metric scales are all 1:d, while
 * imperial scales come in three groups, each optionally preceded by a header entry.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Comparers;
using static LannoDor.Core.ViewModels.Editor.Ratios;

namespace LannoDor.Core.Extensions;

public static class RatiosExtensions
{
    public static List<RatioModel> GetScaleList(this UnitType unitType, decimal? selectedRatio = null, string[] headerNames = default)
    {
        var models = new List<RatioModel>();

        if (unitType == UnitType.Metric)
        {
            // The exception denominators go in first, and the generated ones are then inserted
            // among them.
            models.AddRange(MetricScalesDenominatorExceptions
                .Select(d => new RatioModel(1, d, unitType, selectedRatio)));

            // Steps grow with d: by 10 up to 100, by 50 up to 1000, by 100 up to 2500, by 250 up
            // to 10000 and by 2500 up to 50000, giving for example 90, 100, 150.
            for (decimal d = 10; d <= 50000; )
            {
                // Each value is placed by Ratio using the reversed decimal comparer.
                models.InsertSorted(new(1, d, unitType, selectedRatio), r => r.Ratio, new ReverseComparer<decimal>());
                if (d < 100)
                    d += 10;
                else if (d < 1000)
                    d += 50;
                else if (d < 2500)
                    d += 100;
                else if (d < 10000)
                    d += 250;
                else
                    d += 2500;
            }
        }
        else
        {
            var architectureScales = new List<RatioModel>();
            var engineeringScales = new List<RatioModel>();
            var mapScales = new List<RatioModel>();

            // When headerNames is given, it needs at least three entries, one header per group.
            if (headerNames != default)
                architectureScales.Add(RatioModel.CreateHeader(headerNames[0]));
            // Each table holds drawing and reality pairs in two columns, so Length / 2 is the
            // number of rows.
            for (int i = 0; i < ImperialScalesArchitecture.Length / 2; i++)
            {
                var drawing = ImperialScalesArchitecture[i, 0];
                var reality = ImperialScalesArchitecture[i, 1];
                // Only the architecture scales pass the extra true flag.
                architectureScales.Add(new (drawing, reality, unitType, selectedRatio, true));
            }

            if (headerNames != default)
                engineeringScales.Add(RatioModel.CreateHeader(headerNames[1]));
            for (int i = 0; i < ImperialScalesEngineering.Length / 2; i++)
            {
                var drawing = ImperialScalesEngineering[i, 0];
                var reality = ImperialScalesEngineering[i, 1];
                engineeringScales.Add(new (drawing, reality, unitType, selectedRatio));
            }

            if (headerNames != default)
                mapScales.Add(RatioModel.CreateHeader(headerNames[2]));
            for (int i = 0; i < ImperialScalesMap.Length / 2; i++)
            {
                var drawing = ImperialScalesMap[i, 0];
                var reality = ImperialScalesMap[i, 1];
                mapScales.Add(new (drawing, reality, unitType, selectedRatio));
            }

            // Groups are appended in order: architecture, engineering, then map.
            models.AddRange(architectureScales);
            models.AddRange(engineeringScales);
            models.AddRange(mapScales);
        }
        
        return models;
    }
}
