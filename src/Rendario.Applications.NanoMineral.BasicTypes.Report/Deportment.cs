using System.Collections.Generic;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.SampleProperties;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;

namespace Rendario.Applications.NanoMineral.BasicTypes.Report
{
    /// <summary>A bulk (modal) mineralogy: a value per compositional range.</summary>
    public interface IBulkMineralResult
    {
        IBulkMineralRawData RawData { get; }
    }

    public interface IBulkMineralRawData
    {
        IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }

    /// <summary>The share of an element's mass that each compositional range holds.</summary>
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
