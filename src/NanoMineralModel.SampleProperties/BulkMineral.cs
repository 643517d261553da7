using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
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

        /// <summary>The summed areas of a region of interest's records, for each range of the mineral database that has any.</summary>
        public static BulkMineralArea FromRoiRecords(IReadOnlyCollection<ModalMinRoiRecord> records, IMineralDatabase mineralDatabase)
        {
            return new BulkMineralArea(mineralDatabase.Entries
                .Where(e => records.Any(r => r.CompositionalRangeId == e.Id.CompositionalRange?.Id))
                .ToDictionary(e => e, e => records.Where(r => r.CompositionalRangeId == e.Id.CompositionalRange.Id).Sum(r => r.PixelArea)));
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
