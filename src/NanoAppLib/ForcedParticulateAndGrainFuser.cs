/*
 * Runs the forced processing pipeline that turns a measurement into saved particles, a rebuilt
 * porosity pyramid and segmented grains. A full Run finds particles and optionally drops those
 * touching the edge. It saves the remaining particles, derives porosity from them and regenerates
 * the porosity pyramid. It then reads the saved particles back from the measurement's database
 * file to build grains. RebuildPorosityAndGrains runs the same tail but only recomputes porosity
 * for a new threshold. Grain creation must follow particle saving because it reads from the
 * database, and every wait on the runners' tasks blocks the caller until they finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageProcessing.ParticleProcessing.EdgeParticles;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Measurements;
using Nano.Report.Types;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.ParticleReading;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Report.Types;

namespace NanoAppLib
{
    public class ForcedParticulateAndGrainFuser
    {
        private readonly IParticulationRunner _particulationRunner;
        private readonly IGrainBuilderFactory _grainBuilderFactory;
        private readonly IGrainSegmentationRunner _grainSegmentationRunner;
        /// <summary>
        /// When true, particles flagged by EdgeParticleCalculator are dropped before they are
        /// saved.
        /// </summary>
        private readonly bool _skipEdgeParticles;
        /// <summary>
        /// Edge detection uses this stitching from construction, while grain building and pyramid
        /// sizing use the stitch information passed to each Run call.
        /// </summary>
        private readonly IStitchInformation _stitching;
        private readonly IXRayDbContextFactoryFactory _xrayDbFactoryFactory;
        private readonly IPorosityImageGenerator _porosityImageGenerator;
        private readonly PyramidImageCache _pyramidImageCache;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Resolves every dependency except stitching and the edge flag from the current
        /// CommonServiceLocator, so a locator must be configured before this constructor is used.
        /// </summary>
        public ForcedParticulateAndGrainFuser(IStitchInformation stitching,
            bool skipEdgeParticles)
            : this(CommonServiceLocator.ServiceLocator.Current.GetInstance<IParticulationRunner>(),
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IGrainBuilderFactory>(),
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IGrainSegmentationRunner>(),
                stitching,
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IXRayDbContextFactoryFactory>(),
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IPorosityImageGenerator>(),
                CommonServiceLocator.ServiceLocator.Current.GetInstance<PyramidImageCache>(),
                CommonServiceLocator.ServiceLocator.Current.GetInstance<IFileSystem>(),
                skipEdgeParticles)
        {
        }

        public ForcedParticulateAndGrainFuser(IParticulationRunner particulationRunner,
            IGrainBuilderFactory grainBuilderFactory,
            IGrainSegmentationRunner grainSegmentationRunner,
            IStitchInformation stitching,
            IXRayDbContextFactoryFactory xrayDbFactoryFactory,
            IPorosityImageGenerator porosityImageGenerator,
            PyramidImageCache pyramidImageCache,
            IFileSystem fileSystem,
            bool skipEdgeParticles)
        {
            _particulationRunner = particulationRunner;
            _grainBuilderFactory = grainBuilderFactory;
            _grainSegmentationRunner = grainSegmentationRunner;
            _skipEdgeParticles = skipEdgeParticles;
            _stitching = stitching;
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _porosityImageGenerator = porosityImageGenerator;
            _pyramidImageCache = pyramidImageCache;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Reads thresholds, resolution and stitching from the measurement's database and runs the
        /// full pipeline, discarding the grain list; returns false and processes nothing when no
        /// BSE background threshold is available.
        /// </summary>
        public bool Run(IXRayDbContextFactory contextFactory, IMeasurementDataSource measurementDataSource, IMineralDatabase mineralDatabase, IProgressDisplay progressDisplay)
        {
            var measurement = GetMeasurementMetadata(contextFactory);
            // NaN is the marker GetMeasurementMetadata leaves when the tile set has no background
            // threshold or no tile set exists.
            if (double.IsNaN(measurement.BseBackgroundThreshold))
            {
                return false;
            }

            Run(measurementDataSource,
                measurement.StitchInformation,
                measurement.BseBackgroundThreshold,
                measurement.PorosityThreshold,
                mineralDatabase,
                StronglyTypedDouble<MicronsPerPixel>.Create(measurement.BsePixelResolution),
                progressDisplay);
            return true;
        }

        /// <summary>
        /// Full pipeline with explicit settings, returning the grains produced by segmentation;
        /// roiRegions is passed only to porosity image generation.
        /// </summary>
        public List<Grain> Run(IMeasurementDataSource measurementDataSource,
            IStitchInformation stitchInformation,
            double bseBackgroundThreshold,
            PorositySettings porosityThreshold,
            IMineralDatabase mineralDatabase,
            MicronsPerPixel pixelResolution,
            IProgressDisplay progressDisplay,
            ICollection<Rectangle> roiRegions = null)
        {
            // Porosity is taken from the particles after edge filtering and after they are saved,
            // so removed edge particles contribute no porosity.
            var porosity = FindAndSaveParticles(measurementDataSource,
                    bseBackgroundThreshold,
                    porosityThreshold,
                    progressDisplay)
                .GetPorosityFromParticles();

            // The stitched image size from the per-call stitch information sets the pyramid's
            // size.
            RebuildPorosityPyramid(measurementDataSource, stitchInformation.StitchedImageSize, porosity, progressDisplay, roiRegions);

            return CreateAndSaveGrains(measurementDataSource, stitchInformation, mineralDatabase, bseBackgroundThreshold, pixelResolution, progressDisplay);
        }

        /// <summary>
        /// Deletes the porosity pyramid under the measurement's pyramid folder, then opens a fresh
        /// one through the shared image cache and renders porosity into it.
        /// </summary>
        private void RebuildPorosityPyramid(IMeasurementDataSource measurementDataSource, Size measurementSize, IEnumerable<ParticleFragmentPorosity> porosity,
            IProgressDisplay progressDisplay, ICollection<Rectangle> roiRegions = null)
        {
            var factory = new PorosityPyramidFactory(_fileSystem,
                measurementDataSource.PyramidFolder(),
                measurementSize);

            factory.DeletePorosityPyramid();

            using (var pyramid = factory.GetPyramid(_pyramidImageCache))
            {
                // The using block disposes the pyramid once the porosity image has been generated.
                _porosityImageGenerator.GeneratePorosityImage(porosity, progressDisplay, pyramid, roiRegions);
            }
        }

        // This method is called when the porosity threshold changes.  Here we need to rebuild the porosity pyramid since the threshold has changed.
        public List<Grain> RebuildPorosityAndGrains(IMeasurementDataSource measurementDataSource,
            IStitchInformation stitchInformation,
            double bseBackgroundThreshold,
            PorositySettings porosityThreshold,
            IMineralDatabase mineralDatabase,
            MicronsPerPixel pixelResolution,
            IProgressDisplay progressDisplay,
            ICollection<Rectangle> roiRegions = null)
        {
            // Skips particle finding and edge filtering: porosity is recomputed for this data
            // source's particles with the new threshold and saved before the pyramid is rebuilt.
            var porosity = FindAndSavePorosity(measurementDataSource, porosityThreshold, progressDisplay);

            RebuildPorosityPyramid(measurementDataSource, stitchInformation.StitchedImageSize, porosity, progressDisplay, roiRegions);
            // Grains are rebuilt from the particles already in the database, together with the new
            // porosity.
            return CreateAndSaveGrains(measurementDataSource, stitchInformation, mineralDatabase, bseBackgroundThreshold, pixelResolution, progressDisplay);
        }

        private IEnumerable<ParticleFragmentPorosity> FindAndSavePorosity(IMeasurementDataSource measurementDataSource,
            PorositySettings porosityThreshold, IProgressDisplay progressDisplay)
        {
            var results = _particulationRunner.FindPorosityInAllParticles(measurementDataSource,
                porosityThreshold);

            // The same results are saved and then returned to drive the pyramid rebuild.
            _particulationRunner.SavePorosityToDatabase(measurementDataSource.DataFolder,
                results,
                progressDisplay);
            return results;
        }

        private IList<Particle> FindAndSaveParticles(IMeasurementDataSource measurementDataSource,
            double bseBackgroundThreshold, PorositySettings porosityThreshold, IProgressDisplay progressDisplay)
        {
            var particlesTask = _particulationRunner.Run(measurementDataSource,
                measurementDataSource.Guid(),
                bseBackgroundThreshold,
                porosityThreshold,
                progressDisplay);
            // Blocks until particulation finishes; a fault in the task surfaces here as an
            // AggregateException.
            particlesTask.Wait();
            IList<Particle> particles = particlesTask.Result;

            // Ids are collected first and filtered afterwards, producing a new list instead of
            // modifying the runner's result.
            var edgeParticlesNotToInclude = new HashSet<Guid>();
            if (_skipEdgeParticles)
            {
                var edgeParticleCalculator = new EdgeParticleCalculator(_stitching);

                foreach (var particle in particles)
                {
                    if (edgeParticleCalculator.IsEdgeParticle(particle))
                    {
                        edgeParticlesNotToInclude.Add(particle.Id);
                    }
                }

                // For example, with five particles of which two are flagged as edge particles,
                // three are kept, saved and returned.
                particles = particles.Where(p => !edgeParticlesNotToInclude.Contains(p.Id)).ToList();
            }

            // Only the kept particles are saved, and CreateAndSaveGrains later reads exactly these
            // back.
            _particulationRunner.SaveParticlesToDatabase(measurementDataSource.DataFolder,
                measurementDataSource.Guid(),
                particles,
                progressDisplay);
            return particles;
        }

        private List<Grain> CreateAndSaveGrains(IMeasurementDataSource measurementDataSource,
            IStitchInformation stitchInformation,
            IMineralDatabase mineralDatabase,
            double bseBackgroundThreshold,
            MicronsPerPixel pixelResolution,
            IProgressDisplay progressDisplay)
        {
            // The grain builder is configured with the per-call stitch information, BSE threshold
            // and resolution.
            IGrainBuilder grainBuilder = _grainBuilderFactory.Create(measurementDataSource.Guid(),
                stitchInformation,
                bseBackgroundThreshold,
                pixelResolution);

            // Particles are read from the database file in the data folder, joined with a
            // backslash, rather than taken from memory, so they must already have been saved.
            var particles = new ParticleReader(_xrayDbFactoryFactory,
                    measurementDataSource.DataFolder + "\\" + XRayDbContextFactory.DatabaseFileName)
                .ReadAllParticlesAndDetachFromContext();

            var task = _grainSegmentationRunner.RunWithParticles(particles,
                mineralDatabase,
                measurementDataSource,
                grainBuilder,
                progressDisplay);
            // Blocks until grain segmentation finishes; a fault surfaces here as an
            // AggregateException.
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Holds values read from the first tile set; the two doubles start as NaN so that a
        /// missing value can be detected.
        /// </summary>
        private struct MeasurementMetadata
        {
            public double BseBackgroundThreshold;
            public PorositySettings PorosityThreshold { get; set; }
            public double BsePixelResolution;
            public IStitchInformation StitchInformation;
        }

        private MeasurementMetadata GetMeasurementMetadata(IXRayDbContextFactory contextFactory)
        {
            var ret = new MeasurementMetadata{BseBackgroundThreshold = Double.NaN, BsePixelResolution = Double.NaN};

            using(var xrayDb = contextFactory.Connect())
            {
                // Only the first tile set is used; with none, the NaN defaults are returned and
                // stitching and porosity settings stay unset.
                var tileSet = xrayDb.TileSets.FirstOrDefault();
                if (tileSet == null)
                {
                    return ret;
                }

                // A missing background threshold keeps NaN, which makes Run return false even
                // though the remaining values are filled in.
                if (tileSet.BackgroundBseThreshold.HasValue)
                {
                    ret.BseBackgroundThreshold = tileSet.BackgroundBseThreshold.Value;
                }

                ret.BsePixelResolution = tileSet.BsePixelSpacingMicrons;

                ret.StitchInformation = xrayDb.GetStitchInformation(tileSet);

                // The effective porosity threshold comes from the tile set's classified recipe
                // together with the tile set itself.
                ret.PorosityThreshold = xrayDb.GetEffectivePorosityThreshold(tileSet.ClassifiedRecipeId, tileSet);
            }

            return ret;
        }
    }
}
