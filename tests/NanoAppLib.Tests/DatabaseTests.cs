using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NanoAppLib.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Xunit;

namespace NanoAppLib.Tests
{
    public class DatabaseTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container;

        public DatabaseTests()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<NanoAppLibModule>();
            _container = builder.Build();
        }

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        private IXRayDbContextFactory NewDatabase()
        {
            var factory = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForEmptyMeasurementDb(_temp.Path, null);
            factory.MigrateToLatest();
            return factory;
        }

        [Fact]
        public void WholeSampleModalMineralogy_SumsGrainsThatAreNotRejected_AndReplacesEarlierResults()
        {
            var factory = NewDatabase();
            var tileSetId = Guid.NewGuid();
            var quartz = new CompositionalRange { Id = Guid.NewGuid(), EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = "Quartz" } };
            var pyrite = new CompositionalRange { Id = Guid.NewGuid(), EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = "Pyrite" } };
            using (var db = factory.Connect())
            {
                db.TileSets.Add(new TileSet { Id = tileSetId });
                db.CompositionalRanges.AddRange(quartz, pyrite);
                var kept = new Grain { Id = Guid.NewGuid(), Particle = new Particle { Id = Guid.NewGuid(), TileSetId = tileSetId } };
                var rejected = new Grain { Id = Guid.NewGuid(), Particle = new Particle { Id = Guid.NewGuid(), TileSetId = tileSetId, StatusStoredAsString = "Rejected" } };
                db.ModalMinRecords.AddRange(
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = quartz.Id, PixelArea = 10 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = quartz.Id, PixelArea = 5 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = pyrite.Id, PixelArea = 7 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = rejected, CompositionalRangeId = pyrite.Id, PixelArea = 100 });
                db.SaveChanges();
            }

            var calculator = _container.Resolve<ModalMineralogyCalculator>();
            calculator.RecalculateModalMineralogyForWholeSample(_temp.Path);
            calculator.RecalculateModalMineralogyForWholeSample(_temp.Path);

            using (var db = factory.Connect(DbConnectMode.ReadOnly))
            {
                var roi = db.RegionsOfInterest.Single();
                Assert.Equal(RegionOfInterest.EntireMeasurementRoiCode, roi.RoiNumber);
                var areas = roi.ModalMinRecords.ToDictionary(r => r.CompositionalRangeId.Value, r => r.PixelArea);
                Assert.Equal(2, areas.Count);
                Assert.Equal(15, areas[quartz.Id]);
                Assert.Equal(7, areas[pyrite.Id]);
                Assert.Equal(pyrite.EncompassingSolidSolution.Id, roi.ModalMinRecords.Single(r => r.CompositionalRangeId == pyrite.Id).SolidSolutionId);
            }
        }

        [Fact]
        public void ContextFactory_CreatesTheSchema_AndAsksBeforeMigratingAnOlderDatabase()
        {
            var fresh = NewDatabase();
            var asked = false;
            fresh.MigrationIsAboutToHappen += (s, e) => asked = true;
            using (var db = fresh.Connect())
            {
                Assert.Equal(0, db.GetRowCount<TileSet>(null));
            }
            Assert.False(asked);

            var older = Path.Combine(_temp.Path, "older");
            Directory.CreateDirectory(older);
            var factory = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForEmptyMeasurementDb(older, null);
            using (var connection = new System.Data.SQLite.SQLiteConnection($"Data Source={factory.DatabaseFilePath}"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE TileSets (Id TEXT PRIMARY KEY)";
                    command.ExecuteNonQuery();
                }
            }
            var before = File.ReadAllBytes(factory.DatabaseFilePath);

            factory.MigrationIsAboutToHappen += (s, e) => { asked = true; e.CancelMigration = true; };
            var migration = new XrayDbMigrationUx(factory).TryMigrate(ThreadPriority.Lowest);
            Assert.Throws<TaskCanceledException>(() => migration.GetAwaiter().GetResult());
            Assert.True(asked);
            Assert.Equal(before, File.ReadAllBytes(factory.DatabaseFilePath));
            Assert.Throws<OperationCanceledException>(() => factory.Connect());

            var accepting = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForMeasurementDb(older);
            accepting.MigrationIsAboutToHappen += (s, e) => e.CancelMigration = false;
            new XrayDbMigrationUx(accepting).TryMigrate(ThreadPriority.Normal).Wait();
            using (var db = accepting.Connect(DbConnectMode.NoSchemaPatch))
            {
                Assert.Equal(0, db.GetRowCount<RegionOfInterest>(null));
            }
        }

        [Fact]
        public void StitchInformation_MapsTileBoundsIntoTheStitchedImage()
        {
            using (var db = NewDatabase().Connect())
            {
                var stitch = db.GetStitchInformation(new TileSet { TileColumns = 2, TileRows = 2, TileWidth = 100, TileHeight = 80 });
                Assert.Equal(new Size(200, 160), stitch.StitchedImageSize);
                Assert.Equal(4, stitch.TilesById.Count);
                Assert.Equal(new Rectangle(0, 80, 100, 80), stitch.TilesById[2]);
                Assert.Equal(new Rectangle(110, 85, 5, 5), stitch.GetImageRegion(new Point(1, 1), new Rectangle(10, 5, 5, 5)).Bounds);
            }
        }
    }
}
