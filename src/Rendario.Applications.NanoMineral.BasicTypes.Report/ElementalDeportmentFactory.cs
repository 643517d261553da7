/*
 * Splits each element's mass in a sample among the compositional ranges that contain it.
 */
using System.Collections.Generic;
using System.Linq;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.SampleProperties;

namespace Rendario.Applications.NanoMineral.BasicTypes.Report
{
    // For each element, the mass each range holds (its weight times the element's weight fraction), as a share of the element's total.
    public class ElementalDeportmentFactory : IElementalDeportmentFactory
    {
        public IEnumerable<ElementalDeportment> CalculateFullDeportment(BulkMineralWeight bulkMineralWeight)
        {
            var weights = bulkMineralWeight.RawData.BulkValue;
            // Every element found in any range's fractions appears once, in ascending atomic
            // number, and the list is built eagerly by ToList.
            return weights.Keys.SelectMany(entry => entry.ElementWeightFractions.Keys).Distinct().OrderBy(n => n)
                .Select(atomicNumber =>
                {
                    var masses = weights.Where(w => w.Key.ElementWeightFractions.ContainsKey(atomicNumber))
                        .ToDictionary(w => w.Key, w => w.Value * w.Key.ElementWeightFractions[atomicNumber]);
                    var total = masses.Values.Sum();
                    // The periodic table is indexed by atomic number minus one.
                    return new ElementalDeportment(QSPeriodicTable.Elements[atomicNumber - 1],
                        masses.ToDictionary(m => m.Key, m => total > 0 ? m.Value / total : 0));
                })
                .ToList();
        }
    }
}
