/*
 * Declares the particle-processing steps over measurement data. Run finds the particles of a tile
 * set, and FindPorosityInAllParticles finds their porosity; each result has a matching method that
 * saves it under a data folder with progress reporting. The particle list from Run is the input to
 * SaveParticlesToDatabase and RunWithParticles. RunWithParticles splits particles into grains
 * using a mineral database and a grain builder, which IGrainBuilderFactory makes from a tile set,
 * stitch information, a BSE background threshold and a pixel resolution.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NanoMineralModel.Measurements;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Report.Types;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IParticulationRunner
    {
        IEnumerable<ParticleFragmentPorosity> FindPorosityInAllParticles(IMeasurementDataSource measurementDataSource, PorositySettings porosityThreshold);
        void SavePorosityToDatabase(string dataFolder, IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay);
        Task<IList<Particle>> Run(IMeasurementDataSource measurementDataSource, Guid tileSetId, double bseBackgroundThreshold, PorositySettings porosityThreshold, IProgressDisplay progressDisplay);
        void SaveParticlesToDatabase(string dataFolder, Guid tileSetId, IList<Particle> particles, IProgressDisplay progressDisplay);
    }

    public interface IGrainBuilderFactory
    {
        IGrainBuilder Create(Guid tileSetId, IStitchInformation stitchInformation, double bseBackgroundThreshold, MicronsPerPixel pixelResolution);
    }

    /// <summary>
    /// It declares no members; here it is only created by IGrainBuilderFactory and passed to
    /// RunWithParticles.
    /// </summary>
    public interface IGrainBuilder
    {
    }

    public interface IGrainSegmentationRunner
    {
        Task<List<Grain>> RunWithParticles(IList<Particle> particles, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource, IGrainBuilder grainBuilder, IProgressDisplay progressDisplay);
    }
}
