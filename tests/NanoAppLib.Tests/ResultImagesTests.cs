/*
 * Tests that drive the container-resolved result-images builder and normalised-image generator,
 * then check the pyramid tiles and database rows they leave behind. Each test instance gets its
 * own temp folder, Autofac container and tile-set id, and Dispose releases the container and the
 * folder together. Builder joins these into one builder that writes a 40x30 image under
 * "data-results". Grey reads back single pixels of tile (0,0) at a level, so every image assertion
 * checks the grey value written at that point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autofac;
using NanoAppLib.Classification;
using NanoAppLib.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Xunit;

namespace NanoAppLib.Tests
{
    /// <summary>What the host hands in: the loaded measurement and a progress display.</summary>
    public class TestDataSource : IMeasurementDataSource
    {
        public TestDataSource(string dataFolder, Guid tileSetId)
        {
            DataFolder = dataFolder;
            TileSetId = tileSetId;
        }

        public string DataFolder { get; }
        public Guid TileSetId { get; }
        /// <summary>
        /// Derived from DataFolder, so the X-ray file resolves inside the test's temp folder.
        /// </summary>
        public string XRayFile => Path.Combine(DataFolder, DbConnectionExtensions.XrayFileName);
        /// <summary>
        /// Nothing to load here: the tests create their data before handing this source in.
        /// </summary>
        public void Initialize() { }
    }

    /// <summary>
    /// Records every progress call in arrival order, so a test can check the final percentage and
    /// which states were set.
    /// </summary>
    public class TestProgress : IProgressDisplay
    {
        public List<double> Progress { get; } = new List<double>();
        public List<IProgressState> States { get; } = new List<IProgressState>();
        public void SetProgressState(IProgressState progressState) => States.Add(progressState);
        public void UpdateProgress(double percentComplete) => Progress.Add(percentComplete);
    }

    public class ResultImagesTests : IDisposable
    {
        /// <summary>
        /// At this size the tests expect seven levels, with level 6 holding full-resolution pixels
        /// and each coarser level halving both sides.
        /// </summary>
        private static readonly Size ImageSize = new Size(40, 30);
        private readonly TempFolder _temp = new TempFolder();
        /// <summary>
        /// Every test builds a fresh container, and building it also replaces the global service
        /// locator.
        /// </summary>
        private readonly IContainer _container = TestData.Container();
        /// <summary>
        /// A fresh id per test; the first test checks that every stored measured point carries it.
        /// </summary>
        private readonly Guid _tileSetId = Guid.NewGuid();

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        private string ImagesFolder => Path.Combine(_temp.Path, "data-results");

        /// <summary>The grey value of a pixel at a level (the test images fit in one tile).</summary>
        public static int Grey(IPyramidInfo pyramid, int level, int x, int y)
        {
            // Only tile (0,0) is opened, which is enough because the test images fit in one tile.
            using (var tile = new Bitmap(pyramid.PathToTile(level, 0, 0)))
            {
                // The red channel stands in for the grey value.
                return tile.GetPixel(x, y).R;
            }
        }

        /// <summary>
        /// The first and last factory arguments are null, and the mineral database defaults to an
        /// empty one when none is given.
        /// </summary>
        private IResultImagesBuilder Builder(IXRayDbContext db, System.Data.IDbTransaction transaction, MineralDatabase mineralDatabase = null) =>
            _container.Resolve<IResultImagesBuilderFactory>().Create(null, mineralDatabase ?? new MineralDatabase(), new TestDataSource(_temp.Path, _tileSetId), db, transaction, ImageSize, ImagesFolder, null);

        /// <summary>
        /// A classified point covering the 2x2 pixels from (x, y). A null mineral leaves both
        /// classification ids null, which makes the point unclassified. The fixed 0.9 confidence
        /// lets the test count the stored classifications.
        /// </summary>
        private class Point2x2 : IClassifiedPoint
        {
            public Point2x2(int x, int y, CompositionalRangeEntry mineral)
            {
                MeasuredPoint = new MeasuredPoint { Id = Guid.NewGuid(), Left = x, Top = y, Right = x + 2, Bottom = y + 2, CountRate = 7 };
                Classification = new PixelClassification { Id = Guid.NewGuid(), AnalysisConfidence = 0.9, SolidSolutionId = mineral?.Id.SolidSolution.Id, CompositionalRangeId = mineral?.Id.CompositionalRange.Id };
            }

            public MeasuredPoint MeasuredPoint { get; }
            public PixelClassification Classification { get; }
        }

        [Fact]
        public void ResultImages_HoldMineralElementAndUnclassifiedValues_WithMeansAtCoarserLevels_AndStoreThePoints()
        {
            // Both minerals go into the database so that their pyramids and merged colours can be
            // resolved by id.
            var quartz = TempFolder.Mineral("Quartz", Color.Gold);
            var pyrite = TempFolder.Mineral("Pyrite", Color.RoyalBlue);
            var mineralDatabase = new MineralDatabase();
            mineralDatabase.Add(quartz);
            mineralDatabase.Add(pyrite);
            var factory = TestData.NewDatabase(_container, _temp.Path);
            using (var db = factory.Connect())
            using (var transaction = db.OpenConnectionAndBeginTransaction())
            {
                var builder = Builder(db, transaction, mineralDatabase);
                // Iron (26) at 1.0 over the 2x2 block at the origin.
                builder.UpdateElementData(new ImageRegion(new Rectangle(0, 0, 2, 2), new[] { new RegionSegment(new Rectangle(0, 0, 2, 2), null) }), new[] { new ElementConcentration(26, 1.0) });
                // A single pixel at (3,3) holding iron 0.5 and copper (29) 0.2.
                builder.UpdateElementData(new ImageRegion(new Point(3, 3)), new[] { new ElementConcentration(26, 0.5), new ElementConcentration(29, 0.2) });
                builder.UpdateUnclassifiedPyramid(new ImageRegion(new Point(5, 5)), 1);
                builder.UpdateSpatialData(new Point2x2(10, 10, quartz));
                builder.UpdateSpatialData(new Point2x2(20, 10, pyrite));
                builder.UpdateSpatialData(new Point2x2(30, 10, null));
                // Saved inside the transaction, so the points reach the database only when it
                // commits.
                builder.SaveAndClose(null);
                transaction.Commit();
            }

            var paths = new PyramidDataPaths(ImagesFolder);
            var iron = new PyramidInfoLoader().LoadFromPath(paths.PathToElementPyramid(26));
            Assert.Equal((ImageSize, 7), (iron.OverallSize, iron.Levels));
            // Values scale to 0–255: 1.0 gives 255, 0.5 gives 128, and the untouched pixel (2,2)
            // stays 0.
            Assert.Equal(new[] { 255, 255, 0, 128 }, new[] { Grey(iron, 6, 0, 0), Grey(iron, 6, 1, 1), Grey(iron, 6, 2, 2), Grey(iron, 6, 3, 3) });
            // Level-5 pixels are means of 2x2 blocks. (0,0) averages four 1.0 pixels to 255. (1,1)
            // averages pixels (2..3, 2..3), where only (3,3) holds 0.5, so 0.125 × 255 gives 32.
            Assert.Equal(new[] { 255, 32 }, new[] { Grey(iron, 5, 0, 0), Grey(iron, 5, 1, 1) });
            // Copper 0.2 × 255 gives 51.
            Assert.Equal(51, Grey(new PyramidInfoLoader().LoadFromPath(paths.PathToElementPyramid(29)), 6, 3, 3));
            Assert.Equal(255, Grey(new PyramidInfoLoader().LoadFromPath(paths.PathToUnclassifiedLayerPyramid()), 6, 5, 5));
            var quartzPyramid = new PyramidInfoLoader().LoadFromPath(paths.PathToMineralPyramid(quartz.Id.AsUniqueString()));
            var pyritePyramid = new PyramidInfoLoader().LoadFromPath(paths.PathToMineralPyramid(pyrite.Id.AsUniqueString()));
            // Each mineral pyramid is 255 only inside its own point. The unclassified point at
            // (30,10) is 0 in both.
            Assert.Equal(new[] { 255, 0, 0, 255, 0, 0 }, new[] { Grey(quartzPyramid, 6, 11, 11), Grey(quartzPyramid, 6, 21, 11), Grey(quartzPyramid, 6, 31, 11), Grey(pyritePyramid, 6, 21, 11), Grey(pyritePyramid, 6, 11, 11), Grey(pyritePyramid, 6, 31, 11) });
            // Level 5 (5,5) covers the quartz block exactly, giving 255. Level 4 (2,2) covers
            // pixels 8..11 in each direction, and quartz fills 4 of those 16 pixels: 0.25 × 255
            // gives 64.
            Assert.Equal(new[] { 255, 64 }, new[] { Grey(quartzPyramid, 5, 5, 5), Grey(quartzPyramid, 4, 2, 2) });
            using (var merged = new Bitmap(new PyramidInfoLoader().LoadFromPath(paths.PathToMergedCompositionalRangePyramid).PathToTile(6, 0, 0)))
            {
                // The merged image shows each mineral's colour and black for the unclassified
                // point.
                Assert.Equal(new[] { Color.Gold.ToArgb(), Color.RoyalBlue.ToArgb(), Color.Black.ToArgb() }, new[] { merged.GetPixel(10, 10).ToArgb(), merged.GetPixel(21, 11).ToArgb(), merged.GetPixel(30, 10).ToArgb() });
            }
            using (var db = factory.Connect())
            {
                Assert.Equal(new[] { _tileSetId }, db.MeasuredPoints.Select(p => p.TileSetId).Distinct().ToArray());
                // All three points are stored with a classification, the unclassified one
                // included.
                Assert.Equal(3, db.GetRowCount<PixelClassification>(c => c.AnalysisConfidence == 0.9));
            }
        }

        [Fact]
        public void CopiedBsePyramid_GivesTheBseHistogram()
        {
            // A BSE pyramid for measurement "m1" holding 0.5 over a 4x1 strip, written where
            // CopyExistingFiles will look for it.
            TempFolder.WritePyramid(BsePyramid.PyramidDirectory(_temp.Path, "m1"), ImageSize, 0.5, new Rectangle(0, 0, 4, 1));

            using (var db = TestData.NewDatabase(_container, _temp.Path).Connect())
            {
                var builder = Builder(db, null);
                Assert.False(builder.TryGetBseHistogram(out _));
                builder.StartGeneratingBseHistogram(); // fails: the BSE pyramid is not copied yet
                Assert.False(builder.TryGetBseHistogram(out _));
                double done = 0;
                // Copies the files for "m1" from the temp folder and reports progress that ends at
                // 100.
                builder.CopyExistingFiles(_temp.Path, "m1", p => done = p);
                Assert.Equal(100, done);
                // .Result blocks until the histogram task finishes.
                var histogram = builder.StartGeneratingBseHistogram().Result;
                Assert.True(builder.TryGetBseHistogram(out var again));
                // The finished histogram is kept, so a later query returns the same instance.
                Assert.Same(histogram, again);
                // The four 0.5 pixels land in bin 128, and the other 1196 pixels land in bin 0.
                Assert.Equal(new long[] { 40 * 30 - 4, 4 }, new[] { histogram.Counts[0], histogram.Counts[128] });
            }
        }

        [Fact]
        public void NormalisedImage_HoldsTheNormalisedCountRates_InsideEachPointsMask()
        {
            // Deflate-compressed mask bytes 1,0,0,1 for the 2x2 point mark (0,0) and (1,1) as
            // inside and the other two pixels as outside.
            var mask = new MemoryStream();
            using (var deflate = new DeflateStream(mask, CompressionMode.Compress))
            {
                deflate.Write(new byte[] { 1, 0, 0, 1 }, 0, 4);
            }
            var factory = TestData.NewDatabase(_container, _temp.Path);
            using (var db = factory.Connect())
            {
                // The first point has count rate 20 and a mask. The second is a single unmasked
                // pixel at (4,0) with count rate 15.
                var points = new[]
                {
                    new MeasuredPoint { Id = Guid.NewGuid(), Left = 0, Top = 0, Right = 2, Bottom = 2, CountRate = 20, RepresentedRegionMask = mask.ToArray() },
                    new MeasuredPoint { Id = Guid.NewGuid(), Left = 4, Top = 0, Right = 5, Bottom = 1, CountRate = 15 },
                };
                db.MeasuredPoints.AddRange(points);
                ((XRayDbContext)db).PixelClassifications.AddRange(points.Select(p => new PixelClassification { Id = Guid.NewGuid(), MeasuredPointId = p.Id }));
                db.SaveChanges();

                var pyramid = new GrayScalePyramid(Path.Combine(_temp.Path, "CountRate"), ImageSize, new PyramidImageCache());
                var histogram = new Histogram();
                var progress = new TestProgress();
                // The arguments 10 and 20 act as the low and high count rates: 20 maps to 255, and
                // 15 maps to (15−10)/(20−10) = 0.5, giving 128.
                _container.Resolve<INormalisedImageGenerator>(new TypedParameter(typeof(IMeasurementDataSource), new TestDataSource(_temp.Path, _tileSetId))).GenerateNormalisedImages(db, progress, histogram, 10, 20, ImageSize, pyramid);

                // Masked-out pixels stay 0, while the unmasked point fills its whole rectangle.
                Assert.Equal(new[] { 255, 0, 0, 255, 128 }, new[] { Grey(pyramid, 6, 0, 0), Grey(pyramid, 6, 1, 0), Grey(pyramid, 6, 0, 1), Grey(pyramid, 6, 1, 1), Grey(pyramid, 6, 4, 0) });
                // The histogram gets one entry per point rather than per pixel: the masked point
                // covers two pixels but counts once.
                Assert.Equal(new long[] { 1, 1 }, new[] { histogram.Counts[255], histogram.Counts[128] });
                Assert.Equal(100, progress.Progress.Last());
                // Exactly one progress state is set, of this type.
                Assert.IsType<GenerateCountRateProgressState>(progress.States.Single());
            }
        }
    }
}
