// Stand-ins for the product's particle and grain finding:
// particles are the connected regions of BSE values above the background threshold, pores their pixels below the
// porosity threshold, and a particle holds one grain for each mineral found in it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NanoAppLib.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using NanoMineralModel.Measurements;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Report.Types;

namespace ImageProcessing.ParticleProcessing
{
    public class ParticulationRunner : IParticulationRunner
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;

        public ParticulationRunner(IXRayDbContextFactoryFactory dbContextFactoryFactory, IRawPyramidAccessFactory rawPyramidAccessFactory)
        {
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
        }

        private IRawPyramidAccess Bse(IMeasurementDataSource source, out Size size)
        {
            var info = new PyramidInfoLoader().LoadFromPath(new PyramidDataPaths(source.PyramidFolder()).PathToTextureLayerPyramid(TextureLayer.Bse));
            size = info.OverallSize;
            return _rawPyramidAccessFactory.Create(info);
        }

        internal static List<Point> Pixels(Particle particle) =>
            Enumerable.Range(particle.Top, particle.Bottom - particle.Top)
                .SelectMany(y => Enumerable.Range(particle.Left, particle.Right - particle.Left).Select(x => new Point(x, y))).ToList();

        private static List<ParticleFragmentPorosity> Pores(IRawPyramidAccess bse, Particle particle, double background, PorositySettings porosityThreshold) =>
            Pixels(particle)
                .Where(p => porosityThreshold != null && bse.GetValueAtPoint(p) > background && bse.GetValueAtPoint(p) < porosityThreshold.Threshold)
                .Select(p => new ParticleFragmentPorosity { Id = Guid.NewGuid(), ParticleId = particle.Id, X = p.X, Y = p.Y })
                .ToList();

        public Task<IList<Particle>> Run(IMeasurementDataSource measurementDataSource, Guid tileSetId, double bseBackgroundThreshold, PorositySettings porosityThreshold, IProgressDisplay progressDisplay)
        {
            return Task.Run<IList<Particle>>(() =>
            {
                using (var bse = Bse(measurementDataSource, out var size))
                {
                    var seen = new bool[size.Width, size.Height];
                    var particles = new List<Particle>();
                    for (var y = 0; y < size.Height; y++)
                    {
                        for (var x = 0; x < size.Width; x++)
                        {
                            if (seen[x, y] || bse.GetValueAtPoint(new Point(x, y)) <= bseBackgroundThreshold)
                            {
                                continue;
                            }
                            var pixels = new List<Point>();
                            var stack = new Stack<Point>(new[] { new Point(x, y) });
                            seen[x, y] = true;
                            while (stack.Count > 0)
                            {
                                var p = stack.Pop();
                                pixels.Add(p);
                                foreach (var n in new[] { new Point(p.X + 1, p.Y), new Point(p.X - 1, p.Y), new Point(p.X, p.Y + 1), new Point(p.X, p.Y - 1) })
                                {
                                    if (n.X >= 0 && n.Y >= 0 && n.X < size.Width && n.Y < size.Height && !seen[n.X, n.Y] && bse.GetValueAtPoint(n) > bseBackgroundThreshold)
                                    {
                                        seen[n.X, n.Y] = true;
                                        stack.Push(n);
                                    }
                                }
                            }
                            var particle = new Particle
                            {
                                Id = Guid.NewGuid(), TileSetId = tileSetId, PixelArea = pixels.Count,
                                Left = pixels.Min(p => p.X), Top = pixels.Min(p => p.Y), Right = pixels.Max(p => p.X) + 1, Bottom = pixels.Max(p => p.Y) + 1,
                            };
                            particle.Porosity = Pores(bse, particle, bseBackgroundThreshold, porosityThreshold);
                            particles.Add(particle);
                        }
                    }
                    progressDisplay?.UpdateProgress(100);
                    return particles;
                }
            });
        }

        public IEnumerable<ParticleFragmentPorosity> FindPorosityInAllParticles(IMeasurementDataSource measurementDataSource, PorositySettings porosityThreshold)
        {
            using (var db = _dbContextFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect(DbConnectMode.ReadOnLyNoMigration))
            using (var bse = Bse(measurementDataSource, out _))
            {
                var background = db.TileSets.Single(t => t.Id == measurementDataSource.TileSetId).BackgroundBseThreshold ?? 0;
                return ((XRayDbContext)db).Particles.Where(p => p.TileSetId == measurementDataSource.TileSetId).ToList()
                    .SelectMany(p => Pores(bse, p, background, porosityThreshold)).ToList();
            }
        }

        public void SavePorosityToDatabase(string dataFolder, IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay)
        {
            using (var db = (XRayDbContext)_dbContextFactoryFactory.CreateFactoryForMeasurementDb(dataFolder).Connect(DbConnectMode.NoSchemaPatch))
            {
                db.ParticleFragmentPorosity.RemoveRange(db.ParticleFragmentPorosity);
                db.ParticleFragmentPorosity.AddRange(porosity);
                db.SaveChanges();
            }
        }

        public void SaveParticlesToDatabase(string dataFolder, Guid tileSetId, IList<Particle> particles, IProgressDisplay progressDisplay)
        {
            using (var db = (XRayDbContext)_dbContextFactoryFactory.CreateFactoryForMeasurementDb(dataFolder).Connect(DbConnectMode.NoSchemaPatch))
            {
                var old = db.Particles.Where(p => p.TileSetId == tileSetId).Select(p => p.Id).ToList();
                GrainSegmentationRunner.RemoveGrains(db, old);
                db.ParticleFragmentPorosity.RemoveRange(db.ParticleFragmentPorosity.Where(f => old.Contains(f.ParticleId)));
                db.Particles.RemoveRange(db.Particles.Where(p => p.TileSetId == tileSetId));
                db.SaveChanges();
                db.Particles.AddRange(particles);
                db.SaveChanges();
            }
        }
    }

    public class GrainBuilder : IGrainBuilder
    {
    }

    public class GrainBuilderFactory : IGrainBuilderFactory
    {
        public IGrainBuilder Create(Guid tileSetId, IStitchInformation stitchInformation, double bseBackgroundThreshold, MicronsPerPixel pixelResolution) =>
            new GrainBuilder();
    }

    public class GrainSegmentationRunner : IGrainSegmentationRunner
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;

        public GrainSegmentationRunner(IXRayDbContextFactoryFactory dbContextFactoryFactory, IRawPyramidAccessFactory rawPyramidAccessFactory)
        {
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
        }

        public static void RemoveGrains(XRayDbContext db, List<Guid> particleIds)
        {
            db.ModalMinRecords.RemoveRange(db.ModalMinRecords.Where(m => particleIds.Contains(m.Grain.ParticleId)));
            db.Grains.RemoveRange(db.Grains.Where(g => particleIds.Contains(g.ParticleId)));
        }

        public Task<List<Grain>> RunWithParticles(IList<Particle> particles, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay)
        {
            return Task.Run(() =>
            {
                var paths = new PyramidDataPaths(measurementDataSource.PyramidFolder());
                var loader = new PyramidInfoLoader();
                var minerals = mineralDatabase.Entries.Where(e => Directory.Exists(paths.PathToMineralPyramid(e.Id.AsUniqueString())))
                    .ToDictionary(e => e, e => _rawPyramidAccessFactory.Create(loader.LoadFromPath(paths.PathToMineralPyramid(e.Id.AsUniqueString()))));
                var grains = new List<Grain>();
                using (var db = (XRayDbContext)_dbContextFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect(DbConnectMode.NoSchemaPatch))
                {
                    RemoveGrains(db, particles.Select(p => p.Id).ToList());
                    foreach (var particle in particles)
                    {
                        var pixels = ParticulationRunner.Pixels(particle);
                        foreach (var mineral in minerals)
                        {
                            var area = pixels.Count(p => mineral.Value.GetValueAtPoint(p) > 0);
                            if (area == 0)
                            {
                                continue;
                            }
                            var grain = new Grain { Id = Guid.NewGuid(), ParticleId = particle.Id };
                            db.Grains.Add(grain);
                            db.ModalMinRecords.Add(new ModalMinRecord { Id = Guid.NewGuid(), GrainId = grain.Id, CompositionalRangeId = mineral.Key.Id.CompositionalRange.Id, PixelArea = area });
                            grains.Add(grain);
                        }
                    }
                    db.SaveChanges();
                }
                return grains;
            });
        }
    }
}
