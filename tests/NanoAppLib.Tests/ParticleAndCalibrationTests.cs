/*
 * Tests two parts of sample processing. The legacy x-ray calibration converter gives null when
 * neither the mineral reference database nor a standards folder holds reference spectra for the
 * SEM configuration. It builds the calibration from element .ems files in the standards folder,
 * and takes the reference database instead once that holds spectra for the configuration. The
 * particle and grain fuser finds particles in the BSE pyramid, pores inside them and grain areas
 * in the mineral pyramids, saves them to the measurement database, and rebuilds porosity and
 * grains with new thresholds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Nano.Data.Import.Qemscan;
using NanoAppLib.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids;
using QemScan.Measurement.XraySpectrumAnalysis;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Report.Types;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Xunit;

namespace NanoAppLib.Tests
{
    public class ParticleAndCalibrationTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly IContainer _container;

        public ParticleAndCalibrationTests()
        {
            // Registers a mineral reference database file in this test's folder, so the converter
            // reads only references this test stores.
            _container = TestData.Container(builder => builder.RegisterInstance<IMineralReferenceDbContextFactory>(new MineralReferenceDbContextFactory(Path.Combine(_temp.Path, "mre.db"))));
        }

        public void Dispose()
        {
            _container.Dispose();
            _temp.Dispose();
        }

        /// <summary>
        /// Fixed legacy calibration values; the resolution of 130 is checked to reach the
        /// calibration built from the database.
        /// </summary>
        private class Legacy : ISystemLegacyConfiguration
        {
            public double EnergyOffsetEv => -10;
            public double EnergyGainEvPerChannel => 10;
            public double ResolutionMnKaEv => 130;
        }

        [Fact]
        public void LegacyCalibration_ComesFromTheReferenceDatabase_ElseFromTheQemscanStandards()
        {
            // A detector name made unique with a fresh guid, so no standards folder or reference
            // rows from elsewhere match it.
            var sem = new SystemConfiguration("Quanta", "XFlash " + Guid.NewGuid().ToString("N"), 20);
            var converter = _container.Resolve<ISystemLegacyConfigurationConverter>();
            // Neither source has spectra yet, so there is no calibration.
            Assert.Null(converter.ConvertLegacyQemscanXrayCalibration(new Legacy(), sem));

            var standards = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QEMSCAN", "standards", "20kV", "default", sem.XrayDetector);
            // Climbs to the highest missing ancestor of the standards folder, so the finally block
            // deletes only folders this test created. If only the common application data folder
            // exists, created ends at the first folder under it on the way to the standards
            // folder.
            var created = standards;
            while (!Directory.Exists(Path.GetDirectoryName(created)))
            {
                created = Path.GetDirectoryName(created);
            }
            Directory.CreateDirectory(standards);
            try
            {
                new[] { "Cu", "Si", "Notes" }.ToList().ForEach(name => File.WriteAllLines(Path.Combine(standards, name + ".ems"), new[] { "5", "7" }));
                var fromStandards = converter.ConvertLegacyQemscanXrayCalibration(new Legacy(), sem);
                // The configuration returned from the standards keeps the SEM type and beam
                // voltage but names a different detector from the one asked for.
                Assert.Equal(("Quanta", "XFlash 5030", 20.0), (fromStandards.Item2.SemType, fromStandards.Item2.XrayDetector, fromStandards.Item2.BeamVoltageKV));
                var calibration = (EdsSystemCalibration)fromStandards.Item1;
                Assert.Equal(new[] { 14, 29 }, calibration.ReferenceSpectra.Keys.OrderBy(n => n));
                // Channels are the file's lines, read one number each.
                Assert.Equal(new long[] { 5, 7 }, calibration.ReferenceSpectra[29].Channels);

                using (var mre = (DbContext)_container.Resolve<IMineralReferenceDbContextFactory>().Connect())
                {
                    foreach (var element in new[] { 29, 14, 25, 8, 26 })
                    {
                        // Reference spectrum rows for atomic numbers 29, 14, 25, 8 and 26, stored
                        // under this test's configuration with a two-line channel text.
                        mre.Add(new ElementReferenceSpectrum { Id = Guid.NewGuid(), AtomicNumber = element, SemType = sem.SemType, XrayDetector = sem.XrayDetector, BeamVoltageKV = 20, Channels = "1\n" + element });
                    }
                    mre.SaveChanges();
                }
                var fromDatabase = converter.ConvertLegacyQemscanXrayCalibration(new Legacy(), sem);
                // Taken from the database, the calibration keeps the caller's configuration object
                // itself.
                Assert.Same(sem, fromDatabase.Item2);
                // Of the five stored elements, 26 is not among the expected keys.
                Assert.Equal(new[] { 8, 14, 25, 29 }, ((EdsSystemCalibration)fromDatabase.Item1).ReferenceSpectra.Keys.OrderBy(n => n));
                Assert.Equal(130, ((EdsSystemCalibration)fromDatabase.Item1).ResolutionMnKaEv);
            }
            finally
            {
                // Deletes recursively from the highest folder this test made.
                Directory.Delete(created, true);
            }
        }

        /// <summary>
        /// Writes a 40×30 pyramid holding the given grey fraction over the given rectangles.
        /// </summary>
        private static void Pyramid(string folder, double value, params Rectangle[] areas) => TempFolder.WritePyramid(folder, new Size(40, 30), value, areas);

        [Fact]
        public void ParticlesPorosityAndGrains_AreFoundSavedAndRebuilt()
        {
            var tileSetId = Guid.NewGuid();
            var source = new TestDataSource(_temp.Path, tileSetId);
            var factory = TestData.NewDatabase(_container, _temp.Path);
            // This fuser, with no stitch information, is kept for the rebuild at the end.
            var fuser = new ForcedParticulateAndGrainFuser(null, false);
            using (var db = factory.Connect())
            {
                // Two 20×30 tiles side by side make the 40×30 image of the pyramids, at 2 microns
                // a pixel.
                db.TileSets.Add(new TileSet { Id = tileSetId, TileColumns = 2, TileRows = 1, TileWidth = 20, TileHeight = 30, BsePixelSpacingMicrons = 2 });
                db.SaveChanges();
            }
            // The first run returns false: no thresholds, mineral or pyramids exist yet.
            Assert.False(fuser.Run(factory, source, new MineralDatabase(), null));

            var mineralDatabase = new MineralDatabase();
            using (var db = factory.Connect())
            {
                // Seeds a recipe with a Quartz entry and picks its compositional range by name.
                var quartz = TestData.SeedRecipe((DbContext)db, Guid.NewGuid(), ("Quartz", 2, new (int, double)[0]))["Quartz"];
                mineralDatabase.Add(new CompositionalRangeEntry(new SolidSolutionCompositionalRangeId(quartz.EncompassingSolidSolution, quartz), null, null));
                // Background 50 and porosity threshold 150, on the 0 to 255 grey scale the
                // pyramids are written in.
                db.TileSets.Find(tileSetId).BackgroundBseThreshold = 50;
                ((XRayDbContext)db).PorositySettings.Add(new PorositySettings { Id = Guid.NewGuid(), TileSetId = tileSetId, Threshold = 150 });
                db.SaveChanges();
            }
            var paths = new PyramidDataPaths(Path.Combine(_temp.Path, "data-results"));
            // Grey 200 over a 6×6 square at (5,5) and a 4×4 square at (18,10): both lie above the
            // background of 50, giving two particles.
            Pyramid(paths.PathToTextureLayerPyramid(TextureLayer.Bse), 200 / 255.0, new Rectangle(5, 5, 6, 6), new Rectangle(18, 10, 4, 4));
            // A single darker pixel at (7,7), grey 100, inside the first square; being below the
            // porosity threshold of 150, it is the one pore expected later.
            Pyramid(paths.PathToTextureLayerPyramid(TextureLayer.Bse), 100 / 255.0, new Rectangle(7, 7, 1, 1));
            // Quartz covers a 3×6 strip at (5,5), inside the first particle: 18 pixels.
            Pyramid(paths.PathToMineralPyramid(mineralDatabase.Entries[0].Id.AsUniqueString()), 1, new Rectangle(5, 5, 3, 6));

            Assert.True(new ForcedParticulateAndGrainFuser(null, false).Run(factory, source, mineralDatabase, null));
            using (var db = (XRayDbContext)factory.Connect())
            {
                // Both bright squares are saved as particles.
                Assert.Equal(2, db.Particles.Count());
            }
            NanoMineralModel.Measurements.IStitchInformation stitch;
            using (var db = factory.Connect())
            {
                // Stitch information read from the tileset, for the next run.
                stitch = db.GetStitchInformation(db.TileSets.Find(tileSetId));
            }
            // Run again with stitch information; the assertions below find a single particle, so
            // the earlier two were replaced.
            new ForcedParticulateAndGrainFuser(stitch, true).Run(factory, source, mineralDatabase, null);
            var porosity = new PyramidInfoLoader().LoadFromPath(paths.PathToPorosityPyramid());
            // In the porosity pyramid the pore (7,7) reads 255, while (6,6), grey 200 and so not
            // porous, reads 0.
            Assert.Equal(new[] { 255, 0 }, new[] { ResultImagesTests.Grey(porosity, 6, 7, 7), ResultImagesTests.Grey(porosity, 6, 6, 6) });
            using (var db = (XRayDbContext)factory.Connect())
            {
                var particle = db.Particles.Include(p => p.Porosity).Single();
                // The remaining particle is the 6×6 square: 36 pixels.
                Assert.Equal((new Rectangle(5, 5, 6, 6), 36), (particle.Bounds, particle.PixelArea));
                Assert.Equal(new Point(7, 7), new Point(particle.Porosity.Single().X, particle.Porosity.Single().Y));
                Assert.Equal(18, db.ModalMinRecords.Single().PixelArea);
            }

            // Rebuild with porosity threshold 250. Every pixel of the particle, grey 200 or 100,
            // is now below it, so all 36 become porosity and (6,6) turns white, while the quartz
            // area stays 18.
            fuser.RebuildPorosityAndGrains(source, stitch, 50, new PorositySettings { Threshold = 250 }, mineralDatabase, MicronsPerPixel.Create(2), null);
            using (var db = (XRayDbContext)factory.Connect())
            {
                Assert.Equal(36, db.ParticleFragmentPorosity.Count());
                Assert.Equal(255, ResultImagesTests.Grey(porosity, 6, 6, 6));
                Assert.Equal(18, db.ModalMinRecords.Single().PixelArea);
            }
        }
    }
}
