/*
 * Gives reporting code marker interfaces for particle, grain and liberation loaders, and one
 * generic loader that can act as either the particle or the grain loader. The generic loader holds
 * a query over the X-ray context. The first time Rows is read, it runs that query once and
 * materialises the rows into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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

    public class DeferredDatabaseLoader<T> : IDeferredDatabaseParticleLoader, IDeferredDatabaseGrainLoader
    {
        private readonly Lazy<IReadOnlyList<T>> _rows;

        public DeferredDatabaseLoader(IXRayDbContextFactory dbContextFactory, Func<XRayDbContext, IQueryable<T>> query, CancellationToken cancellationToken)
        {
            // Lazy's default thread-safe mode runs the factory at most once, even with concurrent
            // readers. It also caches any exception, including cancellation, so every later read
            // of Rows rethrows that exception.
            _rows = new Lazy<IReadOnlyList<T>>(() =>
            {
                // Cancellation is checked only before connecting; a query that is already running
                // is not interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                using (var db = (XRayDbContext)dbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
                {
                    return query(db).ToList();
                }
            });
        }

        public IReadOnlyList<T> Rows => _rows.Value;
    }
}
