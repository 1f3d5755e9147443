/*
 * Combines a unit-type binding value and a numeric binding value into one WeatherUnit, which the
 * WeatherUnitConverter subclasses then format as metric or imperial text.
 */
using MvvmCross.Binding.Bindings.SourceSteps;
using MvvmCross.Binding.Combiners;
using LannoDor.Client.Entities.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Combiner
{
    public class WeatherUnitCombiner : MvxValueCombiner
    {
        /// <summary>
        /// Positions of the source steps: the first supplies the unit type, the second the number.
        /// </summary>
        private const int _unitType = 0;
        private const int _unitValue = 1;

        public override bool TryGetValue(IEnumerable<IMvxSourceStep> steps, out object value)
        {
            var args = steps.ToArray();

            value = new WeatherUnit
            {
                UnitType = (args[_unitType].GetValue() as UnitType?) ?? default,
                Value = (args[_unitValue].GetValue() as double?) ?? default
            };
            return true;
        }
    }
}
