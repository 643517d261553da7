/*
 * Turns region-of-interest records into one bulk value per mineral database entry. FromRoiRecords
 * gives each entry the summed pixel area of its records, and BulkMineralWeight multiplies each
 * area by the entry's density. Both classes return themselves as RawData, so a result and its raw
 * values are the same object. A weight can therefore be built from any result, area or weight.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.Report;

namespace NanoMineralModel.SampleProperties
{
    public class BulkMineralArea : IBulkMineralResult, IBulkMineralRawData
    {
        public BulkMineralArea(IReadOnlyDictionary<CompositionalRangeEntry, double> bulkValue)
        {
            BulkValue = bulkValue;
        }

        public static BulkMineralArea FromRoiRecords(IReadOnlyCollection<ModalMinRoiRecord> records, IMineralDatabase mineralDatabase)
        {
            // Only entries with at least one matching record get a key, and every matching record
            // is summed, so records of 100 and 50 pixels for one range (for example from two
            // regions) give 150.
            return new BulkMineralArea(mineralDatabase.Entries
                .Where(e => records.Any(r => r.CompositionalRangeId == e.Id.CompositionalRange?.Id))
                .ToDictionary(e => e, e => records.Where(r => r.CompositionalRangeId == e.Id.CompositionalRange.Id).Sum(r => r.PixelArea)));
        }

        public IBulkMineralRawData RawData => this;
        public IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }

    public class BulkMineralWeight : IBulkMineralResult, IBulkMineralRawData
    {
        public BulkMineralWeight(IBulkMineralResult bulkMineralResult, IMineralDatabase mineralDatabase)
        {
            // Each area is scaled by the entry's density, so 150 pixels at density 2.65 give
            // 397.5; an entry left at the default density of 0 gets weight 0.
            BulkValue = bulkMineralResult.RawData.BulkValue.ToDictionary(a => a.Key, a => a.Value * a.Key.Density);
        }

        public IBulkMineralRawData RawData => this;
        public IReadOnlyDictionary<CompositionalRangeEntry, double> BulkValue { get; }
    }
}
