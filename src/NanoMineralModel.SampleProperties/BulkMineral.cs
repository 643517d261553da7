using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Report;

namespace NanoMineralModel.SampleProperties
{
    /// <summary>The pixel area of each compositional range.</summary>
    public class BulkMineralArea : IBulkMineralResult, IBulkMineralRawData
    {
        public BulkMineralArea(IReadOnlyDictionary<CompositionalRangeEntry, double> bulkValue)
        {
            BulkValue = bulkValue;
        }

        public IBulkMineralRawData RawData => this;
        public IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }

    /// <summary>The weight of each compositional range: its area times its density.</summary>
    public class BulkMineralWeight : IBulkMineralResult, IBulkMineralRawData
    {
        public BulkMineralWeight(IBulkMineralResult bulkMineralResult, IMineralDatabase mineralDatabase)
        {
            BulkValue = bulkMineralResult.RawData.BulkValue.ToDictionary(a => a.Key, a => a.Value * a.Key.Density);
        }

        public IBulkMineralRawData RawData => this;
        public IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }
}
