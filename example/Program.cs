/*
 * Builds a small two-mineral measurement in an empty folder, renders it in mineral colours to a
 * PNG and prints the modal areas of two regions. Main registers NanoAppLibModule and ConsoleHost
 * in an Autofac container, points the service locator at it, and calls MakeMeasurement.
 * MakeMeasurement writes the recipe, compositional ranges, tile set, BSE pyramid, iron and
 * unclassified pyramids and classified points into a new measurement database. Only after that
 * transaction is committed does Main create and load the processed results, draw them, and run
 * MineralogyCalculationRunner once per region of interest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autofac;
using CommonServiceLocator;
using NanoAppLib;
using NanoAppLib.Classification.Maps;
using NanoAppLib.ProcessedResultsRendering;
using NanoAppLib.Reporting;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Reporting;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace NanoAppLib.Example
{
    /// <summary>
    /// The host's part: makes a small measurement (quartz on the left, pyrite on the right, with an iron map), shows it in
    /// mineral colours as a PNG, and prints the mineral areas of the whole measurement and of one region of interest.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 128 x 48 is two 64-pixel-wide tiles of 48 rows, matching the TileSet written in
        /// MakeMeasurement, and divides evenly into 8 x 3 classified blocks of 16 pixels.
        /// </summary>
        private static readonly Size ImageSize = new Size(128, 48);
        /// <summary>
        /// These values are written to each range's CompositionalRangeSemConfiguration row and also
        /// passed to LoadRecipeAndComputeVariations.
        /// </summary>
        private static readonly ISemConfiguration Sem = new SystemConfiguration("Quanta", "XFlash 5030", 15);

        public static int Main(string[] args)
        {
            // Exactly one argument is accepted; anything else prints usage and exits with code 1.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono NanoAppLib.Example.exe <empty folder>");
                return 1;
            }
            var folder = Path.GetFullPath(args[0]);
            // Creates the folder if it is missing; the database and pyramid files are written into
            // it.
            Directory.CreateDirectory(folder);

            var builder = new ContainerBuilder();
            builder.RegisterModule<NanoAppLibModule>();
            // One ConsoleHost per container serves as both the message displayer and the progress
            // display.
            builder.RegisterType<ConsoleHost>().As<IMessageDisplayer>().As<IProgressDisplay>().SingleInstance();
            using (var container = builder.Build())
            {
                // Lookups made through ServiceLocator resolve from this container; the provider is
                // set before anything else is resolved.
                ServiceLocator.SetLocatorProvider(() => new AutofacServiceLocator(container));
                // The new Guid becomes the TileSet id saved in MakeMeasurement, which links the
                // database rows to this source.
                var source = new DataSource(folder, Guid.NewGuid());
                var mineralDatabase = MakeMeasurement(container, source);

                // The factory gets the source as a typed parameter, and the recipe is passed by
                // name only (null id), the same name saved in MakeMeasurement.
                var results = (ProcessedResults)container.Resolve<MapsProcessedResultsFactory>(new TypedParameter(typeof(IMeasurementDataSource), source))
                    .Create(mineralDatabase, container.Resolve<IElementDatabase>(), Tuple.Create<RecipeId, string>(null, "Sulphides"), null);
                // Wait blocks until loading ends, because rendering and the ROI calculations below
                // read the loaded data.
                results.LoadData().Wait();
                var png = Path.Combine(folder, "measurement.png");
                using (var image = new Bitmap(ImageSize.Width, ImageSize.Height))
                using (var graphics = Graphics.FromImage(image))
                {
                    // Pixels the rendering leaves undrawn stay black.
                    graphics.Clear(Color.Black);
                    // Minerals are coloured at compositional-range level, so the Gold and
                    // RoyalBlue reporting colours apply; unclassified pixels are drawn gray, and
                    // textures use a grayscale heat map with no stretching.
                    var options = new MineralDisplayOptions(mineralDatabase.Entries, Level.CompositionalRange, true,
                        new TextureDisplayOptions(null, HeatMapFactory.GrayscaleHeatMap, ImageStretching.None, null), new UnclassifiedDisplayOptions(true, Color.Gray));
                    // Source and destination rectangles both span the whole image, so drawing is
                    // at 1:1 scale.
                    results.RenderImage(new RenderParams(new Rectangle(Point.Empty, ImageSize), new Rectangle(Point.Empty, ImageSize), graphics), options);
                    image.Save(png, ImageFormat.Png);
                }
                Console.WriteLine($"Measurement of {ImageSize.Width} x {ImageSize.Height} pixels in {folder}; mineral colours written to {png}");

                var runner = container.Resolve<MineralogyCalculationRunner>();
                runner.SetProgressUpdater(container.Resolve<IProgressDisplay>());
                // ROI 1 is the whole image; ROI 2 is 32 x 32 at (48, 8), so it takes 16 columns on
                // each side of the quartz/pyrite boundary at x = 64.
                foreach (var roi in new[] { new RegionOfInterestArea(1, new Rectangle(Point.Empty, ImageSize)), new RegionOfInterestArea(2, new Rectangle(48, 8, 32, 32)) })
                {
                    // Result blocks, so the regions are calculated one after the other.
                    var set = runner.StartCalculatingRoiAsync(roi, new MeasurementResults(results), mineralDatabase, source).Result;
                    // Each bulk modal area entry is printed as its compositional-range name and
                    // its value.
                    var areas = set.ModalArea.RawData.BulkValue.Select(a => $"{a.Key.Name[Level.CompositionalRange]} {a.Value} px");
                    Console.WriteLine($"{(roi.Id == 1 ? "Whole measurement" : $"ROI {roi.Id} {roi.ImageArea}")}: {string.Join(", ", areas)}");
                }
                // Disposed explicitly while the container it was resolved from is still alive.
                results.Dispose();
            }
            return 0;
        }

        /// <summary>The database (recipe, tileset, classified points) and the pyramids (BSE, minerals, iron, unclassified).</summary>
        private static IMineralDatabase MakeMeasurement(IContainer container, DataSource source)
        {
            // Creates an empty measurement database in the data folder.
            var factory = container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForEmptyMeasurementDb(source.DataFolder, null);
            var recipeId = new RecipeId(Guid.NewGuid());
            var grey = container.Resolve<GrayScalePyramid.Factory>();
            var cache = container.Resolve<PyramidImageCache>();
            var left = new Rectangle(0, 0, 64, 48);
            var right = new Rectangle(64, 0, 64, 48);
            var mineralDatabase = new MineralDatabase();
            using (var db = (XRayDbContext)factory.Connect())
            {
                db.RecipesList.Add(new Recipe { Id = recipeId.AsGuid, Name = "Sulphides" });
                // Each mineral is a name, a reporting colour and a density.
                foreach (var (name, colour, density) in new[] { ("Quartz", Color.Gold, 2.65), ("Pyrite", Color.RoyalBlue, 5.0) })
                {
                    // Each range gets its own solid solution with the same name.
                    var range = new CompositionalRange { Id = Guid.NewGuid(), RecipeId = recipeId.AsGuid, Density = density, EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = name } };
                    db.CompositionalRanges.Add(range);
                    // The name at compositional-range level is what the Single lookup below and
                    // the output in Main match on; the colour is stored as an ARGB int.
                    db.Add(new CompositionalRangeReportingName { Id = Guid.NewGuid(), CompositionalRangeId = range.Id, Level = (int)Level.CompositionalRange, Name = name, Colour = colour.ToArgb() });
                    db.Add(new CompositionalRangeSemConfiguration { Id = Guid.NewGuid(), CompositionalRangeId = range.Id, SemType = Sem.SemType, XrayDetector = Sem.XrayDetector, BeamVoltageKV = Sem.BeamVoltageKV });
                }
                // 2 columns of 64 by 1 row of 48 give 128 x 48, the same as ImageSize.
                db.TileSets.Add(new TileSet { Id = source.TileSetId, Description = "Example", ClassifiedRecipeId = recipeId, TileColumns = 2, TileRows = 1, TileWidth = 64, TileHeight = 48 });
                // Saved before the loader below is given this context.
                db.SaveChanges();
                // Fills mineralDatabase with one entry per compositional range of the recipe;
                // later lookups by name depend on these entries.
                container.Resolve<IMineralReferenceDataLoaderFactory>().CreateFromResultsDatabase().LoadRecipeAndComputeVariations(db, recipeId, Sem).UpdateMineralDatabase(mineralDatabase);

                // the measured BSE image, which the result-image builder copies
                Fill(grey(BsePyramid.PyramidDirectory(source.DataFolder, "m1"), ImageSize, cache), 0.6, left, right);
                // Every write by the builder goes into this transaction, which is committed only
                // after SaveAndClose.
                using (var transaction = db.OpenConnectionAndBeginTransaction())
                {
                    var images = container.Resolve<IResultImagesBuilderFactory>().Create(null, mineralDatabase, source, db, transaction, ImageSize, source.PyramidFolder(), container.Resolve<IProgressDisplay>());
                    // Copies the "m1" BSE pyramid just filled; progress callbacks are ignored.
                    images.CopyExistingFiles(source.DataFolder, "m1", progress => { });
                    // Element 26 at concentration 0.47, only in the right (pyrite) half.
                    images.UpdateElementData(Region(right), new[] { new ElementConcentration(26, 0.47) });
                    // The 8 x 8 unclassified square at (60, 20) spans the boundary: 4 columns on
                    // each side.
                    images.UpdateUnclassifiedPyramid(Region(new Rectangle(60, 20, 8, 8)), 1);

                    // classified points of 16 x 16 pixels: quartz on the left, pyrite on the right
                    for (var x = 0; x < ImageSize.Width; x += 16)
                    {
                        for (var y = 0; y < ImageSize.Height; y += 16)
                        {
                            // x takes 0, 16, 32 and 48 for quartz (below left.Right = 64) and 64
                            // to 112 for pyrite, giving 12 points each; Single throws if a name is
                            // missing or duplicated.
                            var mineral = mineralDatabase.Entries.Single(e => e.Name[Level.CompositionalRange] == (x < left.Right ? "Quartz" : "Pyrite"));
                            images.UpdateSpatialData(new ClassifiedPoint(new Rectangle(x, y, 16, 16), mineral));
                        }
                    }
                    // Must precede Commit so the builder's writes are part of the transaction.
                    images.SaveAndClose(null);
                    transaction.Commit();
                }
            }
            return mineralDatabase;
        }

        /// <summary>
        /// A region made of one segment spanning the whole rectangle, with a null mask.
        /// </summary>
        private static ImageRegion Region(Rectangle area) => new ImageRegion(area, new[] { new RegionSegment(area, null) });

        private static void Fill(IGrayScalePyramid pyramid, double value, params Rectangle[] areas)
        {
            var queue = UpdateQueue<double>.Create(pyramid);
            // Every area is queued with the same value; Flush is called only after all of them are
            // added.
            areas.ToList().ForEach(area => queue.Add(Region(area), value));
            queue.Flush();
        }

        /// <summary>
        /// A classified point whose measured rectangle is the given block, with a count rate of
        /// 1000 and confidence 1, and whose ids come from the mineral entry.
        /// </summary>
        private class ClassifiedPoint : IClassifiedPoint
        {
            public ClassifiedPoint(Rectangle region, CompositionalRangeEntry mineral)
            {
                MeasuredPoint = new MeasuredPoint { Id = Guid.NewGuid(), Left = region.Left, Top = region.Top, Right = region.Right, Bottom = region.Bottom, CountRate = 1000 };
                Classification = new PixelClassification { Id = Guid.NewGuid(), AnalysisConfidence = 1, SolidSolutionId = mineral.Id.SolidSolution.Id, CompositionalRangeId = mineral.Id.CompositionalRange.Id };
            }

            public MeasuredPoint MeasuredPoint { get; }
            public PixelClassification Classification { get; }
        }

        /// <summary>
        /// Measurement source: the data folder, the tile-set id, and the X-ray file path inside
        /// that folder; Initialize does nothing.
        /// </summary>
        private class DataSource : IMeasurementDataSource
        {
            public DataSource(string dataFolder, Guid tileSetId)
            {
                DataFolder = dataFolder;
                TileSetId = tileSetId;
            }

            public string DataFolder { get; }
            public Guid TileSetId { get; }
            public string XRayFile => Path.Combine(DataFolder, DbConnectionExtensions.XrayFileName);

            public void Initialize()
            {
            }
        }

        /// <summary>The host's message boxes and progress, on the console.</summary>
        private class ConsoleHost : IMessageDisplayer, IProgressDisplay
        {
            /// <summary>
            /// Answers OK whatever buttons are offered, so any question the library asks is
            /// answered OK.
            /// </summary>
            public DialogResult ShowMessage(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner)
            {
                Console.WriteLine($"{title}: {message}");
                return DialogResult.OK;
            }

            /// <summary>
            /// The title is not printed.
            /// </summary>
            public void ShowBusyMessage(string title, string message, bool showProgress) => Console.WriteLine(message);

            public void SetBusyProgress(int percent)
            {
            }

            public void CloseBusyMessage()
            {
            }

            public void SetProgressState(IProgressState progressState) => Console.WriteLine(progressState.Description);

            public void UpdateProgress(double percentComplete)
            {
            }
        }
    }
}
