/*
 * Checks that recalculating modal mineralogy for the whole sample writes one region of interest.
 * For each compositional range it holds the summed pixel area of the grains whose particle is not
 * rejected. The test seeds a fresh measurement database in its own temporary folder and runs the
 * calculator resolved from the container twice. It then reopens the database read-only to show
 * that the second run replaced the stored rows rather than adding to them.
 */
using System;
using System.Linq;
using Autofac;
using NanoAppLib.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Xunit;

namespace NanoAppLib.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// container, and Dispose tears both down after it.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container = TestData.Container();

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        [Fact]
        public void WholeSampleModalMineralogy_SumsGrainsThatAreNotRejected_AndReplacesEarlierResults()
        {
            var factory = TestData.NewDatabase(_container, _temp.Path);
            var tileSetId = Guid.NewGuid();
            var quartz = new CompositionalRange { Id = Guid.NewGuid(), EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = "Quartz" } };
            var pyrite = new CompositionalRange { Id = Guid.NewGuid(), EncompassingSolidSolution = new SolidSolution { Id = Guid.NewGuid(), Name = "Pyrite" } };
            using (var db = factory.Connect())
            {
                db.TileSets.Add(new TileSet { Id = tileSetId });
                db.CompositionalRanges.AddRange(quartz, pyrite);
                var kept = new Grain { Id = Guid.NewGuid(), Particle = new Particle { Id = Guid.NewGuid(), TileSetId = tileSetId } };
                // The rejected particle is marked only through its stored status string; its
                // 100-pixel pyrite record must not reach the totals.
                var rejected = new Grain { Id = Guid.NewGuid(), Particle = new Particle { Id = Guid.NewGuid(), TileSetId = tileSetId, StatusStoredAsString = "Rejected" } };
                // Expected sums: quartz 10 + 5 = 15 from the kept grain's two quartz records, and
                // pyrite 7, with the rejected grain's 100 left out.
                db.ModalMinRecords.AddRange(
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = quartz.Id, PixelArea = 10 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = quartz.Id, PixelArea = 5 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = kept, CompositionalRangeId = pyrite.Id, PixelArea = 7 },
                    new ModalMinRecord { Id = Guid.NewGuid(), Grain = rejected, CompositionalRangeId = pyrite.Id, PixelArea = 100 });
                db.SaveChanges();
            }

            var calculator = _container.Resolve<ModalMineralogyCalculator>();
            calculator.RecalculateModalMineralogyForWholeSample(_temp.Path);
            // Running twice on the same folder is the point: if the second run added to the first,
            // there would be two regions (Single would throw) or doubled areas such as 30 for
            // quartz.
            calculator.RecalculateModalMineralogyForWholeSample(_temp.Path);

            using (var db = factory.Connect(DbConnectMode.ReadOnly))
            {
                var roi = db.RegionsOfInterest.Single();
                Assert.Equal(RegionOfInterest.EntireMeasurementRoiCode, roi.RoiNumber);
                var areas = roi.ModalMinRecords.ToDictionary(r => r.CompositionalRangeId.Value, r => r.PixelArea);
                // Only two ranges appear, so the rejected grain added no separate pyrite entry
                // either.
                Assert.Equal(2, areas.Count);
                Assert.Equal(15, areas[quartz.Id]);
                Assert.Equal(7, areas[pyrite.Id]);
                // The stored record also carries the solid solution that encompasses its
                // compositional range.
                Assert.Equal(pyrite.EncompassingSolidSolution.Id, roi.ModalMinRecords.Single(r => r.CompositionalRangeId == pyrite.Id).SolidSolutionId);
            }
        }
    }
}
