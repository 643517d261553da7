/*
 * Runs reporting code against a small two-tile measurement database seeded by Measurement,
 * resolving components through a container whose message displayer records its calls. One test
 * drives ROI modal mineralogy through the calculation runner. It holds the first run inside its
 * progress callback so that a second request can cancel it, then saves, reloads and deletes the
 * ROI. Another aggregates results over several project folders, some of which fail to load. A
 * third runs the unclassified-pyramid migration, including a variant whose confidence source
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Nano.Report.Query.Common.ReportingTypes;
using NanoAppLib.Classification.Maps;
using NanoAppLib.Classification.Pyramids;
using NanoAppLib.Reporting;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Reporting;
using NanoMineralModel.Reporting.ExcelExport;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Xunit;

namespace NanoAppLib.Tests
{
    /// <summary>The host's message displayer: records the busy dialog.</summary>
    public class TestMessages : IMessageDisplayer
    {
        /// <summary>
        /// Holds the calls in order, one short label per method; the migration test compares
        /// against this list.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();
        /// <summary>
        /// The reply that every ShowMessage returns, which defaults to OK.
        /// </summary>
        public Func<DialogResult> Answer { get; set; } = () => DialogResult.OK;
        public DialogResult ShowMessage(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner) { Calls.Add("message"); return Answer(); }
        public void ShowBusyMessage(string title, string message, bool showProgress) => Calls.Add("busy");
        public void SetBusyProgress(int percent) => Calls.Add("progress");
        public void CloseBusyMessage() => Calls.Add("close");
    }

    public class ReportingTests : IDisposable
    {
        private static readonly Size ImageSize = new Size(40, 30);
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container;
        private readonly TestMessages _messages = new TestMessages();
        private readonly Guid _tileSetId = Guid.NewGuid();
        private readonly Guid _recipeId = Guid.NewGuid();
        private readonly MineralDatabase _mineralDatabase = new MineralDatabase();
        private readonly TestDataSource _source;
        private readonly PyramidDataPaths _paths;
        private Dictionary<string, CompositionalRange> _ranges;

        public ReportingTests()
        {
            // Registering this instance makes container-built components show their dialogs
            // through _messages.
            _container = TestData.Container(builder => builder.RegisterInstance<IMessageDisplayer>(_messages));
            _source = new TestDataSource(_temp.Path, _tileSetId);
            // Result pyramids live in a data-results subfolder of the measurement folder.
            _paths = new PyramidDataPaths(Path.Combine(_temp.Path, "data-results"));
        }

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        private static void Pyramid(string folder, Rectangle area) => TempFolder.WritePyramid(folder, ImageSize, 1, area);

        /// <summary>A measurement of 2x1 tiles of 20x30 pixels: quartz on the left, pyrite on the right, one unclassified point.</summary>
        private IXRayDbContextFactory Measurement(bool withPyramids = true)
        {
            var factory = TestData.NewDatabase(_container, _temp.Path);
            using (var db = factory.Connect())
            {
                // Quartz holds silicon and oxygen, pyrite iron and sulphur; the element and area
                // checks below rely on these fractions.
                _ranges = TestData.SeedRecipe((DbContext)db, _recipeId, ("Quartz", 2, new[] { (14, 0.5), (8, 0.5) }), ("Pyrite", 5, new[] { (26, 0.5), (16, 0.5) }));
                db.TileSets.Add(new TileSet { Id = _tileSetId, Description = "Sample 1", TileColumns = 2, TileRows = 1, TileWidth = 20, TileHeight = 30 });
                db.Fiducials.Add(new Fiducial { Id = Guid.NewGuid(), TileSetId = _tileSetId, Name = "F1", X = 1, Y = 2 });
                // The point's bounds, 22..24 by 3..5, match the 2x2 area of the unclassified
                // pyramid written below.
                var point = new MeasuredPoint { Id = Guid.NewGuid(), TileSetId = _tileSetId, TileX = 1, Left = 22, Top = 3, Right = 24, Bottom = 5 };
                db.MeasuredPoints.Add(point);
                ((XRayDbContext)db).PixelClassifications.Add(new PixelClassification { Id = Guid.NewGuid(), MeasuredPointId = point.Id });
                var roi = new RegionOfInterest(_tileSetId, Rectangle.Empty);
                db.RegionsOfInterest.Add(roi);
                // 600 pixels each, one 20x30 tile per mineral, in the entire-sample region.
                db.RoiModalMinRecords.Add(new ModalMinRoiRecord(_tileSetId, Id("Quartz"), roi, 600));
                db.RoiModalMinRecords.Add(new ModalMinRoiRecord(_tileSetId, Id("Pyrite"), roi, 600));
                db.SaveChanges();
                _container.Resolve<IMineralReferenceDataLoaderFactory>().CreateFromResultsDatabase().LoadRecipeAndComputeVariations(db, new RecipeId(_recipeId), TestData.Sem).UpdateMineralDatabase(_mineralDatabase);
            }
            // Without pyramids only the database is seeded, for tests that build their own
            // pyramids or need none.
            if (withPyramids)
            {
                Pyramid(_paths.PathToTextureLayerPyramid(TextureLayer.Bse), new Rectangle(Point.Empty, ImageSize));
                Pyramid(_paths.PathToMineralPyramid(Id("Quartz").AsUniqueString()), new Rectangle(0, 0, 20, 30));
                Pyramid(_paths.PathToMineralPyramid(Id("Pyrite").AsUniqueString()), new Rectangle(20, 0, 20, 30));
                Pyramid(_paths.PathToUnclassifiedLayerPyramid(), new Rectangle(22, 3, 2, 2));
            }
            return factory;
        }

        private SolidSolutionCompositionalRangeId Id(string mineral) => new SolidSolutionCompositionalRangeId(_ranges[mineral].EncompassingSolidSolution, _ranges[mineral]);

        /// <summary>
        /// Single requires exactly one modal-area entry whose first name is the mineral.
        /// </summary>
        private static double Area(CalculationSet set, string mineral) => set.ModalArea.RawData.BulkValue.Single(a => a.Key.Name[0] == mineral).Value;

        /// <summary>
        /// Blocks the calculating thread the first time it reports the modal-mineralogy state: it
        /// sets Entered and waits on Release. Any later call passes straight through because
        /// Entered is already set.
        /// </summary>
        private class BlockingProgress : IProgressDisplay
        {
            public ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();
            public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();
            public void SetProgressState(IProgressState progressState)
            {
                if (progressState == ProgressStates.CalculateModalMineralogyProgressState && !Entered.IsSet)
                {
                    Entered.Set();
                    Release.Wait();
                }
            }
            public void UpdateProgress(double percentComplete) { }
        }

        [Fact]
        public void RoiModalMineralogy_IsCalculatedSavedReloadedAndDeleted_AndARepeatedRequestCancelsTheRunningOne()
        {
            var factory = Measurement();
            // The processed results read from _source, and LoadData must finish before the runner
            // uses them.
            var results = (ProcessedResults)_container.Resolve<MapsProcessedResultsFactory>(new TypedParameter(typeof(IMeasurementDataSource), _source))
                .Create(_mineralDatabase, new ElementDatabase(), null, null);
            results.LoadData().Wait();
            var runner = _container.Resolve<MineralogyCalculationRunner>();
            var progress = new BlockingProgress();
            runner.SetProgressUpdater(progress);
            var roi = new RegionOfInterestArea(1, new Rectangle(10, 0, 20, 10));

            // The first run is parked inside BlockingProgress before the second request starts, so
            // the second must cancel a calculation that is really in progress. If the first task
            // died instead, the wait's failure message shows its exception.
            var first = runner.StartCalculatingRoiAsync(roi, new MeasurementResults(results), _mineralDatabase, _source);
            Assert.True(progress.Entered.Wait(TimeSpan.FromSeconds(30)), first.Exception?.ToString());
            var second = runner.StartCalculatingRoiAsync(roi, new MeasurementResults(results), _mineralDatabase, _source);
            progress.Release.Set();
            // The cancelled run yields null rather than throwing.
            Assert.Null(first.Result);
            var set = second.Result;
            // The ROI (10,0,20,10) covers columns 10-19 of quartz and 20-29 of pyrite over 10
            // rows, so 100 pixels each.
            Assert.Equal((100, 100), (Area(set, "Quartz"), Area(set, "Pyrite")));
            // Oxygen, silicon, sulphur and iron, every element of both minerals.
            Assert.Equal(new[] { 8, 14, 16, 26 }, set.ElementalDeportment.Keys.Select(e => e.AtomicNumber).OrderBy(n => n));

            var saved = runner.LoadRoiFromDatabase(1, roi.ImageArea, _mineralDatabase, _source);
            Assert.Equal((100, 100), (Area(saved, "Quartz"), Area(saved, "Pyrite")));
            // A saved ROI is found only by its own rectangle.
            Assert.Null(runner.LoadRoiFromDatabase(1, new Rectangle(0, 0, 1, 1), _mineralDatabase, _source));

            runner.DeleteRoiIfExists(_source, 1).Wait();
            runner.CancelCalculations().Wait();
            using (var db = factory.Connect())
            {
                // After deletion only the entire-measurement region remains, and every modal
                // record belongs to it.
                Assert.Equal(new[] { RegionOfInterest.EntireMeasurementRoiCode }, db.RegionsOfInterest.Select(r => r.RoiNumber).ToList());
                Assert.Equal(new[] { db.RegionsOfInterest.Single().Id }, db.RoiModalMinRecords.Select(r => r.RegionOfInterestId).Distinct().ToList());
            }
        }

        [Fact]
        public void Aggregation_ReportsEveryProjectThatLoads_WithItsWholeSampleAndSavedRois()
        {
            // Measurement supplies the entire-measurement records, and this block adds ROI 3 with
            // 25 quartz pixels.
            Measurement(false);
            using (var db = _container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForMeasurementDb(_temp.Path).Connect())
            {
                var roi = new RegionOfInterest(_tileSetId, 3, new Rectangle(0, 0, 5, 5));
                db.RegionsOfInterest.Add(roi);
                db.RoiModalMinRecords.Add(new ModalMinRoiRecord(_tileSetId, Id("Quartz"), roi, 25));
                db.SaveChanges();
            }
            // An empty folder and a folder whose database file holds plain text are the two
            // projects that fail to load.
            var empty = Path.Combine(_temp.Path, "empty");
            Directory.CreateDirectory(empty);
            var broken = Path.Combine(_temp.Path, "broken");
            Directory.CreateDirectory(broken);
            File.WriteAllText(Path.Combine(broken, XRayDbContextFactory.DatabaseFileName), "not a database");
            var progress = new List<int>();

            var reports = _container.Resolve<MineralogyAggregator>().RetrieveAllMineralogyResults(
                new[] { new ProjectInfo(_source, new RecipeId(_recipeId), TestData.Sem), new ProjectInfo(new TestDataSource(empty, Guid.NewGuid()), new RecipeId(_recipeId), TestData.Sem),
                    new ProjectInfo(new TestDataSource(broken, Guid.NewGuid()), new RecipeId(_recipeId), TestData.Sem) },
                MineralDatabaseHierarchy.ReportingLevel.CompositionalRange, new ElementalDeportmentFactory(), 10, new SecondaryListId(Guid.NewGuid()),
                out var allLoaded, progress.Add, ".sum", ExportSizeDistributionMetric.Area);

            // Only the first project yields a report, and allLoaded says that not all of them
            // loaded.
            Assert.False(allLoaded);
            Assert.Equal(new[] { 50, 100 }, progress);
            var sets = reports.Single().CalculationSets.CalculationSets;
            // The entire-measurement set comes before the ROI set.
            Assert.Equal(new[] { RegionOfInterest.EntireMeasurementRoiCode, 3 }, sets.Select(s => s.RoiNumber));
            Assert.Equal((600, 600), (Area(sets[0], "Quartz"), Area(sets[0], "Pyrite")));
            Assert.Equal(25, Area(sets[1], "Quartz"));
            // Iron occurs only in pyrite, so its whole deportment goes to one entry.
            Assert.Equal(1.0, sets[0].ElementalDeportment.Single(d => d.Key.AtomicNumber == 26).Value.Deportment.Values.Single());
            Assert.Equal(("Sample 1", "F1", 2.0), (sets[0].FiducialData.Single().TileSetName, sets[0].FiducialData.Single().Name, sets[0].FiducialData.Single().Y));
            Assert.Equal(("Sample 1", 1L), (sets[0].MeasurementSummary.Description, sets[0].MeasurementSummary.MeasuredPoints));
        }

        private class Confidence : RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResults
        {
            public Size MineralogySize => ImageSize;
            /// <summary>
            /// Column 39, the last of the 40-pixel width, throws, (7,8) has zero confidence, and
            /// every other point has full confidence; the remaining members throw
            /// NotSupportedException if called.
            /// </summary>
            public float GetAnalysisConfidence(Point coordinate) => coordinate.X == 39 ? throw new IOException() : coordinate == new Point(7, 8) ? 0 : 1;
            public string FolderName => null;
            public Task LoadData() => Task.CompletedTask;
            public bool TryGetBseReporting(out Rendario.Applications.NanoMineral.BasicTypes.Report.IBseReporting bseReporting) => throw new NotSupportedException();
            public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess.ImageRegionStatistics> GetMineralConcentrations(
                Rectangle region, int pyramidDetailLevelReduction, IProgressDisplay progressDisplay, CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        [Fact]
        public void UnclassifiedMigration_BuildsTheUnclassifiedPyramidOnce_AndLeavesNoHalfBuiltFolder()
        {
            Measurement(false);
            var migration = _container.Resolve<IUnclassifiedPyramidGenerationMigrationFactory>().Create(_source, _paths);
            // The first upgrade builds the unclassified pyramid from the database, lighting the
            // measured point at (22,3) and leaving (2,3) at 0. It shows a busy dialog with
            // progress along the way.
            migration.UpgradeIfRequired(_messages, new CancellationTokenSource());
            var unclassified = new PyramidInfoLoader().LoadFromPath(_paths.PathToUnclassifiedLayerPyramid());
            Assert.Equal(new[] { 255, 0 }, new[] { ResultImagesTests.Grey(unclassified, 6, 22, 3), ResultImagesTests.Grey(unclassified, 6, 2, 3) });
            Assert.Equal(new[] { "busy", "progress", "close" }, _messages.Calls);
            // A second upgrade adds no calls, so the pyramid is not built again.
            migration.UpgradeIfRequired(_messages, new CancellationTokenSource());
            Assert.Equal(3, _messages.Calls.Count);

            var qemscanPaths = new PyramidDataPaths(Path.Combine(_temp.Path, "qemscan"));
            var qemscan = new QemScanUnclassifiedPyramidGenerationMigration(_container.Resolve<Rendario.Applications.NanoMineral.ProcessingTypes.GrayScalePyramid.Factory>(),
                qemscanPaths, new PyramidImageCache(), new MeasurementResults(new Confidence()));
            // The confidence source throws on column 39, and the exception reaches the caller.
            Assert.Throws<IOException>(() => qemscan.UpgradeIfRequired(_messages, new CancellationTokenSource()));
            // After the failure the output folder is either absent or empty, and the busy dialog
            // was still closed.
            Assert.False(Directory.Exists(qemscanPaths.ContainingFolder) && Directory.EnumerateFileSystemEntries(qemscanPaths.ContainingFolder).Any());
            Assert.Equal("close", _messages.Calls.Last());
        }
    }
}
