/*
 * Defines the EF Core context for the mineral reference database and shares its recipe-table setup
 * with the measurement context. ConfigureRecipeTables registers the recipe, range, name, element
 * and configuration entities, and KeysAreNotGenerated then turns off key generation for every
 * entity type already in the model. The factory opens a SQLite file and creates the schema when
 * the file has none.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.Database
{
    public interface IMreDbContext : IDisposable
    {
        DbSet<ElementReferenceSpectrum> ElementReferenceSpectra { get; }
    }

    public interface IMineralReferenceDbContextFactory
    {
        IMreDbContext Connect();
    }

    public class MreDbContext : DbContext, IMreDbContext
    {
        public MreDbContext(DbContextOptions options)
            : base(options)
        {
        }

        public DbSet<ElementReferenceSpectrum> ElementReferenceSpectra { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Order matters: key generation is switched off only for entity types already in the
            // model, so the tables are registered first.
            ConfigureRecipeTables(modelBuilder);
            KeysAreNotGenerated(modelBuilder);
        }

        public static void ConfigureRecipeTables(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Recipe>();
            modelBuilder.Entity<CompositionalRange>();
            modelBuilder.Entity<CompositionalRangeReportingName>();
            modelBuilder.Entity<CompositionalRangeElement>();
            modelBuilder.Entity<CompositionalRangeSemConfiguration>();
        }

        // Ids are given by the code that creates the rows, so a new row found through a navigation is inserted.
        public static void KeysAreNotGenerated(ModelBuilder modelBuilder)
        {
            // Single() throws for a composite key, so every keyed entity in the model must have
            // exactly one key property.
            foreach (var key in modelBuilder.Model.GetEntityTypes().Select(e => e.FindPrimaryKey()).Where(k => k != null))
            {
                key.Properties.Single().ValueGenerated = ValueGenerated.Never;
            }
        }
    }

    public class MineralReferenceDbContextFactory : IMineralReferenceDbContextFactory
    {
        private readonly string _databaseFilePath;

        public MineralReferenceDbContextFactory(string databaseFilePath)
        {
            _databaseFilePath = databaseFilePath;
        }

        public IMreDbContext Connect()
        {
            // Initialises the bundled SQLite provider before the first connection is opened.
            SQLitePCL.Batteries_V2.Init();
            var connectionString = new SqliteConnectionStringBuilder { DataSource = _databaseFilePath }.ToString();
            var context = new MreDbContext(new DbContextOptionsBuilder<MreDbContext>().UseSqlite(connectionString).Options);
            // EnsureCreated builds the schema only when the database has no tables, and does not
            // alter an existing schema.
            context.Database.EnsureCreated();
            return context;
        }
    }
}
