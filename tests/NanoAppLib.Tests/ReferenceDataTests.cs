/*
 * Tests whole-sample elemental deportment and the pre-analysis check against a recipe seeded into
 * a reference-data database, which each test instance keeps in its own temporary folder. The
 * deportment test gives two mineral ranges areas in the entire-sample region and loads the recipe
 * into a mineral database. It then runs the calculation twice and reads back the stored
 * per-element shares. The check test probes the path-length limit on both sides, and also a system
 * configuration that the recipe has no minerals for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Nano.Utils.Common.Databases;
using NanoAppLib.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Xunit;

namespace NanoAppLib.Tests
{
    public class ReferenceDataTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container;
        private readonly Guid _recipeId = Guid.NewGuid();

        public ReferenceDataTests()
        {
            // Each instance points the reference database at its own file, so tests never see each
            // other's seeded recipes.
            _container = TestData.Container(builder => builder.RegisterInstance<IMineralReferenceDbContextFactory>(new MineralReferenceDbContextFactory(Path.Combine(_temp.Path, "mre.db"))));
        }

        public void Dispose()
        {
            // The container is disposed before the folder holding its database file is deleted.
            _container.Dispose();
            _temp.Dispose();
        }

        [Fact]
        public void WholeSampleDeportment_SharesEachElementBetweenItsMinerals_AndReplacesEarlierRows()
        {
            var factory = TestData.NewDatabase(_container, _temp.Path);
            var tileSetId = Guid.NewGuid();
            var mineralDatabase = new MineralDatabase();
            Dictionary<string, CompositionalRange> ranges;
            using (var db = factory.Connect())
            {
                ranges = TestData.SeedRecipe((DbContext)db, _recipeId, ("Chalcopyrite", 4, new[] { (29, 0.35), (26, 0.3), (16, 0.35) }), ("Pyrite", 5, new[] { (26, 0.5), (16, 0.5) }));
                db.TileSets.Add(new TileSet { Id = tileSetId });
                var roi = new RegionOfInterest(tileSetId, Rectangle.Empty);
                db.RegionsOfInterest.Add(roi);
                db.RoiModalMinRecords.Add(new ModalMinRoiRecord(tileSetId, new SolidSolutionCompositionalRangeId(ranges["Chalcopyrite"].EncompassingSolidSolution, ranges["Chalcopyrite"]), roi, 10));
                db.RoiModalMinRecords.Add(new ModalMinRoiRecord(tileSetId, new SolidSolutionCompositionalRangeId(ranges["Pyrite"].EncompassingSolidSolution, ranges["Pyrite"]), roi, 6));
                db.SaveChanges();
                // Fills mineralDatabase from the recipe just seeded, for the calculator below.
                _container.Resolve<IMineralReferenceDataLoaderFactory>().CreateFromResultsDatabase().LoadRecipeAndComputeVariations(db, new RecipeId(_recipeId), TestData.Sem).UpdateMineralDatabase(mineralDatabase);
            }

            var calculator = _container.Resolve<SampleDeportmentCalculator>();
            calculator.RecalculateDeportmentForWholeSample(_temp.Path, tileSetId, mineralDatabase);
            // The second run must replace the first run's rows rather than add to them.
            calculator.RecalculateDeportmentForWholeSample(_temp.Path, tileSetId, mineralDatabase);

            using (var db = factory.Connect())
            {
                var rows = db.CompositionalRangeDeportment.ToList();
                // There is one row per element and range that contains it: copper once, iron and
                // sulphur twice each.
                Assert.Equal(5, rows.Count);
                double Share(int element, string mineral) => rows.Single(r => r.AtomicNumber == element && r.CompositionalRangeId == ranges[mineral].Id).Value;
                // Each share weights a range's area by its seeded second number and by the element
                // fraction. Iron is 10*4*0.3=12 in chalcopyrite and 6*5*0.5=15 in pyrite, giving
                // 12/27 and 15/27. Sulphur gives 14 and 15, so 14/29. Copper occurs in one range
                // only, so its share is 1.
                Assert.Equal(1, Share(29, "Chalcopyrite"), 6);
                Assert.Equal(12.0 / 27, Share(26, "Chalcopyrite"), 6);
                Assert.Equal(15.0 / 27, Share(26, "Pyrite"), 6);
                Assert.Equal(14.0 / 29, Share(16, "Chalcopyrite"), 6);
            }
        }

        [Fact]
        public void PreAnalysisCheck_RejectsTooLongPathsAndRecipesWithoutMineralsForTheSem()
        {
            using (var mre = (DbContext)_container.Resolve<IMineralReferenceDbContextFactory>().Connect())
            {
                TestData.SeedRecipe(mre, _recipeId, ("Chalcopyrite", 4, new (int, double)[0]), ("Pyrite", 5, new (int, double)[0]));
            }
            var checker = _container.Resolve<IPreAnalysisChecker>();
            checker.Check(_temp.Path, new RecipeId(_recipeId), TestData.Sem);

            // <folder>/Mineral <solid solution id>_<compositional range id>/l_99/c_999/tile_999.tif reaches 260 characters
            var deepest = 1 + "Mineral ".Length + 32 + 1 + 32 + "/l_99/c_999/tile_999.tif".Length;
            // deepest is 98, so a 162-character folder makes the deepest tile path 260 characters
            // and fails, while 161 characters give 259 and pass.
            Assert.Throws<PathTooLongException>(() => checker.Check(new string('x', 260 - deepest), new RecipeId(_recipeId), TestData.Sem));
            checker.Check(new string('x', 259 - deepest), new RecipeId(_recipeId), TestData.Sem);

            // This configuration differs from TestData.Sem, for which the check above passed, and
            // the recipe is rejected for it as an invalid dataset.
            Assert.Throws<InvalidDatasetException>(() => checker.Check(_temp.Path, new RecipeId(_recipeId), new SystemConfiguration("Quanta", "XFlash", 20)));
        }
    }
}
