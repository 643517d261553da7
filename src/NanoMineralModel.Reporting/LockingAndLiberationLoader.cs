/*
 * Computes, on the first read of Liberation, a liberation histogram for every compositional range
 * found in one tile set's modal mineral records. The particle, range and pixel area of each record
 * are pulled into memory in one query. Particle totals are summed over all ranges, and each
 * range's area in each particle is binned by its share of that particle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nano.Report.Query.Common.ReportingTypes;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.Reporting
{
    // Liberation: for each compositional range, its area spread over numHistogramBins classes of how much of its
    // particles it makes up (the last class: fully liberated).
    public class LockingAndLiberationLoader : IDeferredDatabaseLockingAndLiberationLoader
    {
        private readonly Lazy<IReadOnlyDictionary<Guid, double[]>> _liberation;

        public LockingAndLiberationLoader(IXRayDbContextFactory dbContextFactory, Guid tileSetId, int numHistogramBins, SecondaryListId liberationSecondaryListId)
        {
            LiberationSecondaryListId = liberationSecondaryListId;
            // Computed once by Lazy and kept, so later reads return the same dictionary.
            _liberation = new Lazy<IReadOnlyDictionary<Guid, double[]>>(() =>
            {
                using (var db = dbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
                {
                    var areas = db.ModalMinRecords.Where(m => m.Grain.Particle.TileSetId == tileSetId)
                        .Select(m => new { m.Grain.ParticleId, m.CompositionalRangeId, m.PixelArea }).ToList();
                    var particleAreas = areas.GroupBy(a => a.ParticleId).ToDictionary(g => g.Key, g => g.Sum(a => a.PixelArea));
                    return areas.GroupBy(a => a.CompositionalRangeId).ToDictionary(g => g.Key, g =>
                    {
                        var histogram = new double[numHistogramBins];
                        foreach (var inParticle in g.GroupBy(a => a.ParticleId))
                        {
                            var area = inParticle.Sum(a => a.PixelArea);
                            // The bin is the share times the bin count, truncated and capped. With
                            // 10 bins, 50 of a 200-pixel particle lands in bin 2 and 150 lands in
                            // bin 7, while all 200 gives 10, which is capped to bin 9. The bins of
                            // a range sum to its total area. At least one bin is required, because
                            // with zero bins the index is -1.
                            histogram[Math.Min(numHistogramBins - 1, (int)(numHistogramBins * area / particleAreas[inParticle.Key]))] += area;
                        }
                        return histogram;
                    });
                }
            });
        }

        public SecondaryListId LiberationSecondaryListId { get; }
        public IReadOnlyDictionary<Guid, double[]> Liberation => _liberation.Value;
    }
}
