using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nano.Report.Query.Common.ReportingTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.Reporting
{
    // Loaders that read their part of a tileset's data from its database when it is first asked for.

    public interface IDeferredDatabaseParticleLoader
    {
    }

    public interface IDeferredDatabaseGrainLoader
    {
    }

    public interface IDeferredDatabaseLockingAndLiberationLoader
    {
    }

    public class DeferredDatabaseParticleLoader : IDeferredDatabaseParticleLoader
    {
        private readonly Lazy<IReadOnlyList<Particle>> _particles;

        public DeferredDatabaseParticleLoader(IXRayDbContextFactory dbContextFactory, Guid tileSetId, CancellationToken cancellationToken)
        {
            _particles = new Lazy<IReadOnlyList<Particle>>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var db = (XRayDbContext)dbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
                {
                    return db.Particles.Where(p => p.TileSetId == tileSetId).ToList();
                }
            });
        }

        public IReadOnlyList<Particle> Particles => _particles.Value;
    }

    public class DeferredDatabaseGrainLoader : IDeferredDatabaseGrainLoader
    {
        private readonly Lazy<IReadOnlyList<Grain>> _grains;

        public DeferredDatabaseGrainLoader(IXRayDbContextFactory dbContextFactory, Guid tileSetId, CancellationToken cancellationToken)
        {
            _grains = new Lazy<IReadOnlyList<Grain>>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var db = (XRayDbContext)dbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
                {
                    return db.Grains.Where(g => g.Particle.TileSetId == tileSetId).ToList();
                }
            });
        }

        public IReadOnlyList<Grain> Grains => _grains.Value;
    }

    /// <summary>
    /// Liberation: for each compositional range, its area spread over numHistogramBins classes of how much of its
    /// particles it makes up (the last class: fully liberated).
    /// </summary>
    public class LockingAndLiberationLoader : IDeferredDatabaseLockingAndLiberationLoader
    {
        private readonly Lazy<IReadOnlyDictionary<Guid, double[]>> _liberation;

        public LockingAndLiberationLoader(IXRayDbContextFactory dbContextFactory, Guid tileSetId, int numHistogramBins, SecondaryListId liberationSecondaryListId)
        {
            LiberationSecondaryListId = liberationSecondaryListId;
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
