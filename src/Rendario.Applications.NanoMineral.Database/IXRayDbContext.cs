/*
 * Declares the contracts for opening the measurement database. A factory-of-factories picks the
 * data folder and whether a missing database may be created; each factory then connects in a
 * chosen mode; and the context exposes the entity sets together with raw connection, transaction
 * and row-count helpers.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Nano.Utils.Common;
using Nano.Utils.Common.Databases;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// As XRayDbContextFactory handles them: Read migrates after asking listeners, Force migrates
    /// without asking, both read-only modes open read-only without migrating, and NoSchemaPatch
    /// opens read-write without migrating.
    /// </summary>
    public enum DbConnectMode
    {
        Read,
        ReadOnly,
        ReadOnLyNoMigration,
        NoSchemaPatch,
        Force,
    }

    public interface IXRayDbContextFactoryFactory
    {
        /// <summary>
        /// A null retryStrategySettings means a busy or locked error during migration is not
        /// retried.
        /// </summary>
        IXRayDbContextFactory CreateFactoryForMeasurementDb(string dataFolder, RetryStrategySettings retryStrategySettings = null);

        IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataFolder, RetryStrategySettings retryStrategySettings);
    }

    public interface IXRayDbContextFactory
    {
        IXRayDbContext Connect();
        IXRayDbContext Connect(DbConnectMode mode);
        IXRayDbContext Connect(DbConnectMode mode, out SQLiteConnection connection);
        void MigrateToLatest();
        string DatabaseFilePath { get; }
        bool DatabaseFileExists { get; }
        event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;
    }

    public interface IXRayDbContext : IDisposable
    {
        DbSet<TileSet> TileSets { get; }
        DbSet<TileSetIdLookup> TileSetIdLookup { get; }
        DbSet<Recipe> RecipesList { get; }
        DbSet<ModalMinRecord> ModalMinRecords { get; }
        DbSet<CompositionalRange> CompositionalRanges { get; }
        DbSet<RegionOfInterest> RegionsOfInterest { get; }
        DbSet<ModalMinRoiRecord> RoiModalMinRecords { get; }
        DbSet<CompositionalRangeDeportment> CompositionalRangeDeportment { get; }
        DbSet<Fiducial> Fiducials { get; }
        DbSet<MeasuredPoint> MeasuredPoints { get; }
        DbConnection DbConnection { get; }
        int SaveChanges();
        IDbTransaction OpenConnectionAndBeginTransaction();
        long GetRowCount<T>(Expression<Func<T, bool>> filter) where T : class;
    }
}
