using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
}
