/*
 * The EF Core context for the measurement database. It maps tilesets, recipes, particles, points,
 * classifications and reports, stores the recipe id as a Guid column, and reuses the reference
 * context's recipe tables and key policy. It can own a raw connection, which it disposes after
 * itself, and it wraps EF transactions so callers receive a plain IDbTransaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;

namespace Rendario.Applications.NanoMineral.Database
{
    public class XRayDbContext : DbContext, IXRayDbContext
    {
        /// <summary>
        /// XRayDbContextFactory passes in the SQLiteConnection it hands out alongside this context,
        /// so disposing the context closes that connection too.
        /// </summary>
        private readonly IDisposable _rawConnection;

        public XRayDbContext(DbContextOptions options, IDisposable rawConnection = null)
            : base(options)
        {
            _rawConnection = rawConnection;
        }

        public DbSet<TileSet> TileSets { get; set; }
        public DbSet<TileSetIdLookup> TileSetIdLookup { get; set; }
        public DbSet<Recipe> RecipesList { get; set; }
        public DbSet<Particle> Particles { get; set; }
        public DbSet<ParticleFragmentPorosity> ParticleFragmentPorosity { get; set; }
        public DbSet<Grain> Grains { get; set; }
        public DbSet<ModalMinRecord> ModalMinRecords { get; set; }
        public DbSet<CompositionalRange> CompositionalRanges { get; set; }
        public DbSet<RegionOfInterest> RegionsOfInterest { get; set; }
        public DbSet<ModalMinRoiRecord> RoiModalMinRecords { get; set; }
        public DbSet<CompositionalRangeDeportment> CompositionalRangeDeportment { get; set; }
        public DbSet<Fiducial> Fiducials { get; set; }
        public DbSet<MeasuredPoint> MeasuredPoints { get; set; }
        public DbSet<PixelClassification> PixelClassifications { get; set; }
        public DbSet<PorositySettings> PorositySettings { get; set; }

        /// <summary>
        /// Reading this property opens the connection; EF Core keeps a connection opened this way
        /// open until it is closed or the context is disposed.
        /// </summary>
        public DbConnection DbConnection
        {
            get
            {
                Database.OpenConnection();
                return Database.GetDbConnection();
            }
        }

        /// <summary>
        /// The wrapper commits, rolls back and disposes through the EF transaction, so SaveChanges
        /// on this context inside it joins that transaction.
        /// </summary>
        public IDbTransaction OpenConnectionAndBeginTransaction()
        {
            Database.OpenConnection();
            return new Transaction(Database.BeginTransaction());
        }

        /// <summary>
        /// A null filter counts every row; either way LongCount runs as a COUNT in the database.
        /// </summary>
        public long GetRowCount<T>(Expression<Func<T, bool>> filter) where T : class
        {
            return filter == null ? Set<T>().LongCount() : Set<T>().LongCount(filter);
        }

        /// <summary>
        /// TileSet's recipe id is stored as its Guid and rebuilt as a RecipeId on read, and
        /// Metadata is an owned type stored with its tileset. Regions of interest belong to
        /// tilesets through TileSetId, and modal records belong to regions through
        /// RegionOfInterestId.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TileSet>(e =>
            {
                e.Property(t => t.ClassifiedRecipeId).HasConversion(id => id.AsGuid, guid => new RecipeId(guid));
                e.OwnsOne(t => t.Metadata);
                e.HasMany(t => t.RegionsOfInterest).WithOne().HasForeignKey(r => r.TileSetId);
            });
            modelBuilder.Entity<TileSetIdLookup>().HasKey(l => l.ExternalId);
            modelBuilder.Entity<RegionOfInterest>().HasMany(r => r.ModalMinRecords).WithOne().HasForeignKey(r => r.RegionOfInterestId);
            MreDbContext.ConfigureRecipeTables(modelBuilder);
            // Called last so key generation is also switched off for every entity configured
            // above, including TileSetIdLookup with its ExternalId key.
            MreDbContext.KeysAreNotGenerated(modelBuilder);
        }

        /// <summary>
        /// The raw connection is disposed after the context, so EF's own connection is released
        /// first.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _rawConnection?.Dispose();
        }

        /// <summary>
        /// Adapts EF Core's transaction to System.Data.IDbTransaction; Connection and
        /// IsolationLevel are read from the underlying ADO.NET transaction.
        /// </summary>
        private sealed class Transaction : IDbTransaction
        {
            private readonly IDbContextTransaction _transaction;

            public Transaction(IDbContextTransaction transaction)
            {
                _transaction = transaction;
            }

            public IDbConnection Connection => _transaction.GetDbTransaction().Connection;
            public IsolationLevel IsolationLevel => _transaction.GetDbTransaction().IsolationLevel;
            public void Commit() => _transaction.Commit();
            public void Rollback() => _transaction.Rollback();
            public void Dispose() => _transaction.Dispose();
        }
    }
}
