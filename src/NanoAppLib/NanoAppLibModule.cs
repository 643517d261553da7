using Autofac;
using NanoAppLib.Classification;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using NanoMineralModel;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.Database;

namespace NanoAppLib
{
    /// <summary>Registers the library's implementations. The host adds what it supplies (message displayer, progress display, theme).</summary>
    public class NanoAppLibModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FileSystem>().As<IFileSystem>().SingleInstance();
            builder.RegisterType<EmptyTileManager>().As<IEmptyTileManager>().SingleInstance();
            builder.RegisterType<ElementDatabase>().As<IElementDatabase>().SingleInstance();
            builder.RegisterType<XRayDbContextFactoryFactory>().As<IXRayDbContextFactoryFactory>().SingleInstance();
            builder.RegisterType<ModalMineralogyCalculator>();
        }
    }
}
