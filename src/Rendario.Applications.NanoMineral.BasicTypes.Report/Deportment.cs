/*
 * Contracts for bulk mineral results and elemental deportment. A result exposes raw per-range
 * values, and an ElementalDeportment pairs an element with each range's value. BulkMineralArea and
 * BulkMineralWeight implement both result interfaces, and the factory turns a weight result into
 * deportments.
 */
using System.Collections.Generic;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.SampleProperties;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;

namespace Rendario.Applications.NanoMineral.BasicTypes.Report
{
    public interface IBulkMineralResult
    {
        IBulkMineralRawData RawData { get; }
    }

    public interface IBulkMineralRawData
    {
        IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }

    public class ElementalDeportment
    {
        public ElementalDeportment(QSElement element, IReadOnlyDictionary<CompositionalRangeEntry, double> deportment)
        {
            Element = element;
            Deportment = deportment;
        }

        public QSElement Element { get; }
        public IReadOnlyDictionary<CompositionalRangeEntry, double> Deportment { get; }
    }

    public interface IElementalDeportmentFactory
    {
        IEnumerable<ElementalDeportment> CalculateFullDeportment(BulkMineralWeight bulkMineralWeight);
    }
}
