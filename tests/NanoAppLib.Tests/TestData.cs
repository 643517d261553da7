/*
 * Shared helpers for the tests: a container built from the library module that also becomes the
 * global service locator, an empty measurement database migrated to the latest schema, a recipe
 * seeder, and a per-test temp folder with tile and pyramid writers. Tests call Container first,
 * pass the result to NewDatabase, and write their files under TempFolder.Path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using Autofac;
using CommonServiceLocator;
using Microsoft.EntityFrameworkCore;
using NanoMineralModel.Classification.Pyramids;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace NanoAppLib.Tests
{
    public static class TestData
    {
        /// <summary>
        /// SeedRecipe copies these values into every range's SEM configuration, so seeded ranges
        /// match this configuration.
        /// </summary>
        public static readonly ISemConfiguration Sem = new SystemConfiguration("Quanta", "XFlash", 15);

        public static IContainer Container(Action<ContainerBuilder> register = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<NanoAppLibModule>();
            // Runs after the module is registered, so a caller's registrations come later and,
            // under Autofac's usual rules, win over the module's defaults.
            register?.Invoke(builder);
            var container = builder.Build();
            // Every call points the global locator at the newest container.
            ServiceLocator.SetLocatorProvider(() => new AutofacServiceLocator(container));
            return container;
        }

        public static IXRayDbContextFactory NewDatabase(IContainer container, string folder)
        {
            var factory = container.Resolve<IXRayDbContextFactoryFactory>().CreateFactoryForEmptyMeasurementDb(folder, null);
            // a new database, or one at the latest schema version, opens without asking: asking here would cancel
            factory.MigrationIsAboutToHappen += (s, e) => e.CancelMigration = true;
            factory.MigrateToLatest();
            return factory;
        }

        /// <summary>A recipe valid for Sem, with each range's name, density and weight fractions.</summary>
        public static Dictionary<string, CompositionalRange> SeedRecipe(DbContext db, Guid recipeId, params (string name, double density, (int atomicNumber, double fraction)[] elements)[] ranges)
        {
            db.Add(new Recipe { Id = recipeId, Name = "Sulphides" });
            var result = new Dictionary<string, CompositionalRange>();
            // Each tuple becomes one compositional range with its own new solid solution of the
            // same name.
            foreach (var (name, density, elements) in ranges)
            {
                var range = new CompositionalRange { Id = Guid.NewGuid(), RecipeId = recipeId, Density = density, EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = name } };
                db.Add(range);
                // Level-0 reporting name with a fixed red colour.
                db.Add(new CompositionalRangeReportingName { Id = Guid.NewGuid(), CompositionalRangeId = range.Id, Level = 0, Name = name, Colour = Color.Red.ToArgb() });
                db.Add(new CompositionalRangeSemConfiguration { Id = Guid.NewGuid(), CompositionalRangeId = range.Id, SemType = Sem.SemType, XrayDetector = Sem.XrayDetector, BeamVoltageKV = Sem.BeamVoltageKV });
                foreach (var (atomicNumber, fraction) in elements)
                {
                    db.Add(new CompositionalRangeElement { Id = Guid.NewGuid(), CompositionalRangeId = range.Id, AtomicNumber = atomicNumber, WeightFraction = fraction });
                }
                // A repeated name replaces the earlier dictionary entry, although both ranges are
                // still added to the database.
                result[name] = range;
            }
            // Everything is saved in one call at the end.
            db.SaveChanges();
            return result;
        }
    }

    /// <summary>A temp folder for one test, and the tiles it writes.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The GUID in "N" format gives each test a distinct folder name.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nanoapplib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public static void SaveTile(string file, int size, Action<Bitmap> draw)
        {
            // Creates the tile's parent folders, since a tile path nests level and column folders.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Starts from opaque black, so any pixel the draw callback leaves alone reads
                    // as black.
                    graphics.Clear(Color.Black);
                }
                draw(bitmap);
                bitmap.Save(file, ImageFormat.Tiff);
            }
        }

        /// <summary>A grey pyramid of the given size holding the value in the areas.</summary>
        public static void WritePyramid(string folder, Size size, double value, params Rectangle[] areas) => WritePyramid(new PyramidImageCache(), folder, size, value, areas);

        public static void WritePyramid(PyramidImageCache cache, string folder, Size size, double value, params Rectangle[] areas)
        {
            // Each area is queued as a region with a single segment covering the whole rectangle,
            // and the queue is flushed before returning.
            var queue = new UpdateQueue<double>(new GrayScalePyramid(folder, size, cache));
            foreach (var area in areas)
            {
                queue.Add(new ImageRegion(area, new[] { new RegionSegment(area, null) }), value);
            }
            queue.Flush();
        }

        /// <summary>A compositional range of its own solid solution, named and coloured at the range level.</summary>
        public static CompositionalRangeEntry Mineral(string name, Color colour) =>
            new CompositionalRangeEntry(new SolidSolutionCompositionalRangeId(new SolidSolution { Id = Guid.NewGuid() }, new CompositionalRange { Id = Guid.NewGuid() }),
                new Dictionary<Level, string> { { Level.CompositionalRange, name } }, new Dictionary<Level, Color> { { Level.CompositionalRange, colour } });

        public void Dispose()
        {
            // Only an IOException is swallowed; any other exception from the delete still
            // propagates.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
