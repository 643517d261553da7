/*
 * Autofac module that registers the library's services: file system, element and X-ray databases,
 * image pyramids and raw pyramid access, image-processing runners, result images, processed
 * results and mineralogy calculations. Registrations marked SingleInstance share one object per
 * container; all others give a new instance on each resolution. NanoMineralImagePyramidUpdater is
 * built by a lambda that takes the mineral database, image size and images folder from named
 * parameters supplied when it is resolved.
 */
using System.Drawing;
using Autofac;
using ImageProcessing.ParticleProcessing;
using NanoAppLib.Classification;
using NanoAppLib.Classification.Maps;
using NanoAppLib.Classification.QemScan;
using NanoAppLib.Reporting;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using NanoMineralModel.Reporting;
using QemScan.SampleMeasurement;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib
{
    public class NanoAppLibModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FileSystem>().As<IFileSystem>().SingleInstance();
            builder.RegisterType<EmptyTileManager>().As<IEmptyTileManager>();
            builder.RegisterType<ElementDatabase>().As<IElementDatabase>().SingleInstance();
            builder.RegisterType<XRayDbContextFactoryFactory>().As<IXRayDbContextFactoryFactory>().SingleInstance();
            // Registered only as its own type, so it must be resolved by the concrete class.
            builder.RegisterType<ModalMineralogyCalculator>();

            // One cache per container, shared by every pyramid and updater resolved from it.
            builder.RegisterType<PyramidImageCache>().SingleInstance();
            // GrayScalePyramid.Factory and ColourPyramid.Factory are delegate factories that
            // Autofac fills from these registrations, with the delegate arguments becoming the
            // constructor's path, size and cache.
            builder.RegisterType<GrayScalePyramid>().As<IGrayScalePyramid>();
            builder.RegisterType<ColourPyramid>().As<IColourPyramid>();
            builder.RegisterType<RawPyramidAccessFactory>().As<IRawPyramidAccessFactory>().SingleInstance();
            builder.RegisterType<PorosityImageGenerator>().As<IPorosityImageGenerator>();
            builder.RegisterType<ParticulationRunner>().As<IParticulationRunner>();
            builder.RegisterType<GrainBuilderFactory>().As<IGrainBuilderFactory>();
            builder.RegisterType<GrainSegmentationRunner>().As<IGrainSegmentationRunner>();
            builder.RegisterType<NormalisedImageGenerator>().As<INormalisedImageGenerator>();
            builder.RegisterType<LegacyQemscanCalibrationConverter>().As<ISystemLegacyConfigurationConverter>();
            // The same parameters p are passed on when resolving INormalisedImageGenerator.
            builder.Register((c, p) => new NanoMineralImagePyramidUpdater(
                p.Named<IMineralDatabase>("mineralDatabase"),
                c.Resolve<INormalisedImageGenerator>(p),
                p.Named<Size>("imageSize"),
                p.Named<string>("imagesFolder"),
                c.Resolve<PyramidImageCache>(),
                c.Resolve<ColourPyramid.Factory>(),
                c.Resolve<GrayScalePyramid.Factory>(),
                c.Resolve<IRawPyramidAccessFactory>(),
                c.Resolve<IPorosityImageGenerator>()));
            builder.RegisterType<ResultImagesBuilderFactory>().As<IResultImagesBuilderFactory>();
            // Registered only as itself; callers supply the IMeasurementDataSource as a typed
            // parameter when resolving it.
            builder.RegisterType<MapsProcessedResultsFactory>();

            builder.RegisterType<XrayIO>().As<IXrayIO>();
            // One shared instance per container.
            builder.RegisterType<DbReadWriteSynchroniser>().As<IDbReadWriteSynchroniser>().SingleInstance();
            builder.RegisterType<UnclassifiedPyramidGenerationMigrationFactory>().As<IUnclassifiedPyramidGenerationMigrationFactory>();
            builder.RegisterType<MineralogyLoader>().As<IMineralogyLoader>();
            // A new runner on each resolution, so settings such as its progress updater are not
            // shared.
            builder.RegisterType<MineralogyCalculationRunner>();
            builder.RegisterType<MineralogyAggregator>();
            builder.RegisterType<MineralReferenceDataLoaderFactory>().As<IMineralReferenceDataLoaderFactory>().SingleInstance();
            builder.RegisterType<ElementalDeportmentFactory>().As<IElementalDeportmentFactory>().SingleInstance();
            builder.RegisterType<SampleDeportmentCalculator>();
            builder.RegisterType<PreAnalysisChecker>().As<IPreAnalysisChecker>();
        }
    }
}
