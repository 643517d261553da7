/*
 * Accumulates pixel areas per solid-solution compositional range from many image regions, possibly
 * added from several threads, and builds a bulk mineral area from the totals. Both members lock
 * the same dictionary, so a result never sees a region that is only partly added.
 */
using System.Collections.Generic;
using System.Linq;
using NanoMineralModel.SampleProperties;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess;

namespace NanoMineralModel.Reporting
{
    public class SynchronisedCalculationSet
    {
        private readonly IMineralDatabase _mineralDatabase;
        private readonly Dictionary<SolidSolutionCompositionalRangeId, double> _areas = new Dictionary<SolidSolutionCompositionalRangeId, double>();

        public SynchronisedCalculationSet(IMineralDatabase mineralDatabase)
        {
            _mineralDatabase = mineralDatabase;
        }

        public IBulkMineralResult BulkMineralArea
        {
            get
            {
                lock (_areas)
                {
                    // Builds a new result on each read and keeps only ranges that have a mineral
                    // database entry; totals for ids missing from the database are left out.
                    return new BulkMineralArea(_mineralDatabase.Entries.Where(e => _areas.ContainsKey(e.Id)).ToDictionary(e => e, e => _areas[e.Id]));
                }
            }
        }

        public void AddFromRegion(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> compositionalRangeStatistics)
        {
            lock (_areas)
            {
                foreach (var statistics in compositionalRangeStatistics)
                {
                    // Adds to any earlier total, so a range given 100 pixels and then 40 pixels
                    // holds 140.
                    _areas[statistics.Key] = (_areas.TryGetValue(statistics.Key, out var area) ? area : 0) + statistics.Value.PixelArea;
                }
            }
        }
    }
}
