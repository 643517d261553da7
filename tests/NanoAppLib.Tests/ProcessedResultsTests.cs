/*
 * Exercises processed results built over the result pyramids of a measurement folder, from whether
 * they can be created through to their deletion. The test writes BSE, custom property, mineral,
 * unclassified and element pyramids through the container's shared image cache. It creates results
 * through a factory resolved with the test's data source, loads them, and checks point queries,
 * area concentrations, rendering and tile export. The container swaps in a raw pyramid access
 * factory that records every access, so the test can check that disposing the results releases
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using NanoAppLib.Classification.Maps;
using NanoAppLib.ProcessedResultsRendering;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Xunit;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace NanoAppLib.Tests
{
    public class ProcessedResultsTests : IDisposable
    {
        /// <summary>
        /// Shared size of every pyramid and of the full-size render.
        /// </summary>
        private static readonly Size ImageSize = new Size(40, 30);
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container;
        private readonly Guid _tileSetId = Guid.NewGuid();
        /// <summary>
        /// Filled by the tracked factory with every raw access the results open.
        /// </summary>
        private readonly List<TrackedAccess> _rawAccesses = new List<TrackedAccess>();

        public ProcessedResultsTests()
        {
            // Whatever resolves IRawPyramidAccessFactory from this container gets the tracked
            // factory, which adds to _rawAccesses.
            _container = TestData.Container(builder => builder.Register<IRawPyramidAccessFactory>(c => new TrackedAccessFactory(_rawAccesses)));
        }

        // records that the results release each raw pyramid access they open
        private class TrackedAccess : RawPyramidAccess, IRawPyramidAccess
        {
            public bool Disposed { get; private set; }
            public TrackedAccess(IPyramidInfo pyramid) : base(pyramid) { }
            /// <summary>
            /// Hides the base Dispose. Because the class lists IRawPyramidAccess again, calls
            /// through that interface land here and only set the flag, and the base's Dispose is
            /// not called.
            /// </summary>
            public new void Dispose() => Disposed = true;
        }

        private class TrackedAccessFactory : IRawPyramidAccessFactory
        {
            private readonly List<TrackedAccess> _created;
            public TrackedAccessFactory(List<TrackedAccess> created) => _created = created;
            public IRawPyramidAccess Create(IPyramidInfo pyramidInfo)
            {
                var access = new TrackedAccess(pyramidInfo);
                // Locked so that concurrent Create calls cannot corrupt the shared list.
                lock (_created) _created.Add(access);
                return access;
            }
        }

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        // written through the shared tile cache, as the result-image builder writes
        private void Pyramid(string folder, double value, Rectangle area) => TempFolder.WritePyramid(_container.Resolve<PyramidImageCache>(), folder, ImageSize, value, area);

        /// <summary>
        /// Builds a new factory on each call, with the data source for this test's folder and
        /// tileset supplied to its constructor, so CanCreate is read afresh after each change on
        /// disk.
        /// </summary>
        private MapsProcessedResultsFactory Factory() =>
            _container.Resolve<MapsProcessedResultsFactory>(new TypedParameter(typeof(IMeasurementDataSource), new TestDataSource(_temp.Path, _tileSetId)));

        [Fact]
        public void ProcessedResults_CreateQueryRenderAndDelete()
        {
            var legacyFile = Path.Combine(_temp.Path, LegacyProcessedResults.LegacyFolderName, "notes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(legacyFile));
            // An empty file in the legacy results folder; it must survive the CanCreate check
            // below.
            File.WriteAllText(legacyFile, "");
            // With neither database nor pyramids, creation is disabled.
            Assert.Equal(ProcessedResultsCreation.Disabled, Factory().CanCreate);
            Assert.True(File.Exists(legacyFile));
            using (var db = TestData.NewDatabase(_container, _temp.Path).Connect())
            {
                // A measured point covering 0 to 4 on both axes, with confidence 0.75: inside it,
                // (2,2) reads 0.75, and outside it, (20,20) reads NaN.
                var point = new MeasuredPoint { Id = Guid.NewGuid(), TileSetId = _tileSetId, Left = 0, Top = 0, Right = 4, Bottom = 4 };
                db.MeasuredPoints.Add(point);
                ((XRayDbContext)db).PixelClassifications.Add(new PixelClassification { Id = Guid.NewGuid(), MeasuredPointId = point.Id, AnalysisConfidence = 0.75 });
                db.SaveChanges();
            }
            // A database alone does not enable creation.
            Assert.Equal(ProcessedResultsCreation.Disabled, Factory().CanCreate);

            var quartz = TempFolder.Mineral("Quartz", Color.Red);
            var pyrite = TempFolder.Mineral("Pyrite", Color.Yellow);
            var mineralDatabase = new MineralDatabase();
            mineralDatabase.Add(quartz);
            mineralDatabase.Add(pyrite);
            // Density is set to 5, so where the Density pyramid is lit the custom property reads
            // 5, and elsewhere NaN.
            mineralDatabase.AddCustomPropertyValue("Density", 5);
            var paths = new PyramidDataPaths(Path.Combine(_temp.Path, "data-results"));
            // BSE at half grey over the whole image, read back as 128.
            Pyramid(paths.PathToTextureLayerPyramid(TextureLayer.Bse), 0.5, new Rectangle(Point.Empty, ImageSize));
            Pyramid(paths.PathToTextureLayerPyramid(TextureLayer.GetOrCreate("Density")), 1, new Rectangle(0, 0, 2, 2));
            // Quartz fills 10×10 from the origin, pyrite the 5×10 strip right of it, and
            // unclassified everything from x 15 across the full height.
            Pyramid(paths.PathToMineralPyramid(quartz.Id.AsUniqueString()), 1, new Rectangle(0, 0, 10, 10));
            Pyramid(paths.PathToMineralPyramid(pyrite.Id.AsUniqueString()), 1, new Rectangle(10, 0, 5, 10));
            Pyramid(paths.PathToUnclassifiedLayerPyramid(), 1, new Rectangle(15, 0, 25, 30));
            // An element pyramid for atomic number 26 over the pyrite strip.
            Pyramid(paths.PathToElementPyramid(26), 1, new Rectangle(10, 0, 5, 10));

            var factory = Factory();
            Assert.Equal(ProcessedResultsCreation.Enabled, factory.CanCreate);
            var results = (ProcessedResults)factory.Create(mineralDatabase, new ElementDatabase(), Tuple.Create(new RecipeId(Guid.NewGuid()), "Sulphides"), null);
            // Wait blocks until loading has finished, before any query.
            results.LoadData().Wait();

            Assert.Equal(ImageSize, results.MineralogySize);
            Assert.Equal(128, results.GetBse(new Point(3, 3)));
            Assert.Equal(5f, results.CustomPropertyValues(new Point(1, 1))[TextureLayer.GetOrCreate("Density")]);
            Assert.True(float.IsNaN(results.CustomPropertyValues(new Point(3, 3)).Values.Single()));
            Assert.Equal(0.75f, results.GetAnalysisConfidence(new Point(2, 2)));
            Assert.True(float.IsNaN(results.GetAnalysisConfidence(new Point(20, 20))));

            // The rectangle spans x 5 to 24 and y 0 to 9: quartz at x 5 to 9 gives 5×10 = 50
            // pixels, pyrite at x 10 to 14 gives 50, and unclassified at x 15 to 24 gives 100.
            var areas = results.GetMineralConcentrations(new Rectangle(5, 0, 20, 10), 0, null, CancellationToken.None);
            Assert.Equal(new long[] { 50, 50, 100 }, new[] { quartz.Id, pyrite.Id, SolidSolutionCompositionalRangeId.Unclassified }.Select(id => areas[id].PixelArea));
            Assert.Equal(64, areas[quartz.Id].Value);
            // All 50 quartz pixels fall in histogram bin 128, the BSE value everywhere.
            Assert.Equal(50, areas[quartz.Id].BseHistogram.Counts[128]);
            var progress = new TestProgress();
            // The 6×6 corner lies wholly in quartz, giving 36 pixels, and the reported progress
            // ends at 100.
            Assert.Equal(36, results.GetMineralConcentrations(new Rectangle(0, 0, 6, 6), 2, progress, CancellationToken.None)[quartz.Id].PixelArea);
            Assert.Equal(100, progress.Progress.Last());

            // Quartz and pyrite are shown at compositional-range level, and unclassified is
            // hidden.
            var options = new MineralDisplayOptions(new[] { quartz, pyrite }, Level.CompositionalRange, true,
                new TextureDisplayOptions(null, HeatMapFactory.GrayscaleHeatMap, ImageStretching.None, null), new UnclassifiedDisplayOptions(false, Color.Gray));
            using (var image = new Bitmap(40, 30))
            using (var graphics = Graphics.FromImage(image))
            {
                results.RenderImage(new RenderParams(new Rectangle(Point.Empty, ImageSize), new Rectangle(Point.Empty, ImageSize), graphics), options);
                // Quartz at (5,5) draws red and pyrite at (12,5) yellow, while the hidden
                // unclassified area at (30,20) leaves the pixel empty.
                Assert.Equal(new[] { Color.Red, Color.Yellow, Color.Empty }.Select(c => c.ToArgb()), new[] { image.GetPixel(5, 5), image.GetPixel(12, 5), image.GetPixel(30, 20) }.Select(c => c.ToArgb()));
                graphics.Clear(Color.Empty);
                results.ExportTile(graphics, new Point(8, 0), new Size(6, 6), new Size(4, 4), new Size(8, 8), Brushes.Black);
                Assert.Equal(new[] { Color.Red, Color.Yellow, Color.Empty }.Select(c => c.ToArgb()), new[] { image.GetPixel(1, 1), image.GetPixel(5, 1), image.GetPixel(7, 7) }.Select(c => c.ToArgb()));
            }
            results.Dispose();
            // Exactly five raw accesses were opened, and disposing the results disposed every one.
            Assert.Equal(Enumerable.Repeat(true, 5), _rawAccesses.Select(a => a.Disposed));

            // Deleting by default keeps the BSE pyramid's folder and removes the rest; passing
            // false removes it too.
            factory.DeleteResults();
            Assert.Equal(new[] { paths.PathToTextureLayerPyramid(TextureLayer.Bse) }, Directory.GetDirectories(paths.ContainingFolder));
            factory.DeleteResults(false);
            Assert.Empty(Directory.GetFileSystemEntries(paths.ContainingFolder));

            Pyramid(paths.PathToTextureLayerPyramid(TextureLayer.Bse), 0.5, new Rectangle(Point.Empty, ImageSize));
            // Results created without a recipe after only BSE was rewritten; the unclassified
            // entry for a 5×5 corner has value 255.
            var unclassifiedOnly = (ProcessedResults)factory.Create(mineralDatabase, new ElementDatabase(), null, null);
            unclassifiedOnly.LoadData().Wait();
            Assert.Equal(255, unclassifiedOnly.GetMineralConcentrations(new Rectangle(0, 0, 5, 5), 0, null, CancellationToken.None)[SolidSolutionCompositionalRangeId.Unclassified].Value);

            // a tile seen all black and rewritten since is drawn anew by the results created again
            Pyramid(paths.PathToMineralPyramid(quartz.Id.AsUniqueString()), 0, new Rectangle(0, 0, 10, 10));
            // Quartz is rewritten black over its square, and pyrite as before.
            Pyramid(paths.PathToMineralPyramid(pyrite.Id.AsUniqueString()), 1, new Rectangle(10, 0, 5, 10));
            var allBlack = (ProcessedResults)factory.Create(mineralDatabase, new ElementDatabase(), null, null);
            allBlack.LoadData().Wait();
            Assert.Equal(Color.Empty.ToArgb(), QuarterSizePixel(allBlack));
            // This write goes through the shared cache that already holds the black quartz tile.
            Pyramid(paths.PathToMineralPyramid(quartz.Id.AsUniqueString()), 1, new Rectangle(0, 0, 10, 10));
            var recreated = (ProcessedResults)factory.Create(mineralDatabase, new ElementDatabase(), null, null);
            recreated.LoadData().Wait();
            Assert.Equal(Color.Red.ToArgb(), QuarterSizePixel(recreated));

            // a level whose tiles no results have seen before
            int QuarterSizePixel(ProcessedResults processedResults)
            {
                // Drawing the 40×30 image into 10×8 scales by 4 across and 3.75 down, so pixel
                // (1,1) samples around source (4 to 7, 4 to 7), inside the quartz square.
                using (var image = new Bitmap(10, 8))
                using (var graphics = Graphics.FromImage(image))
                {
                    processedResults.RenderImage(new RenderParams(new Rectangle(Point.Empty, ImageSize), new Rectangle(0, 0, 10, 8), graphics), options);
                    return image.GetPixel(1, 1).ToArgb();
                }
            }
        }
    }
}
