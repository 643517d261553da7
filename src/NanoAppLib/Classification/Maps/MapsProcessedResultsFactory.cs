/*
 * Specialises the processed-results factory for a measurement that keeps its X-ray data in a
 * measurement database plus an X-ray file. The constructor builds a database context factory for
 * the data source's data folder once. CanCreate reports Disabled when that database file is
 * missing and otherwise defers to the base check of required pyramid files. The X-ray data factory
 * it supplies opens the X-ray file only when its delegate is invoked, not when the factory is
 * created.
 */
using System;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel;
using NanoMineralModel.Classification.Maps;
using QemScan.SampleMeasurement;

namespace NanoAppLib.Classification.Maps
{
    public class MapsProcessedResultsFactory : ProcessedResultsFactoryBase
    {
        private readonly IMeasurementDataSource _dataSource;
        private readonly IXRayDbContextFactory _dbConnectionFactory;

        public MapsProcessedResultsFactory(
            IMeasurementDataSource measurementDataSource,
            IXRayDbContextFactoryFactory dbConnectionFactoryFactory,
            PyramidImageCache pyramidImageCache,
            Func<IEmptyTileManager> emptyTileManagerFactory,
            IFileSystem fileSystem) : base(
                measurementDataSource,
                pyramidImageCache,
                emptyTileManagerFactory,
                fileSystem)
        {
            _dataSource = measurementDataSource;

            // Built once here, so the DatabaseFileExists check and every SpatialXRayData created
            // later use the same context factory.
            _dbConnectionFactory = dbConnectionFactoryFactory.CreateFactoryForMeasurementDb(_dataSource.DataFolder, null);
        }

        public override ProcessedResultsCreation CanCreate
        {
            get
            {
                return _dbConnectionFactory.DatabaseFileExists
                    ? CanCreateBaseImpl
                    : ProcessedResultsCreation.Disabled;
            }
        }

        protected override SpatialXRayDataFactory CreateXRayDataFactory()
        {
            // The delegate runs per request, so each call opens a fresh XrayIO reader on the X-ray
            // file; the Owned wrapper takes the data as both value and disposable lifetime, so
            // disposing the owner disposes that SpatialXRayData.
            return new SpatialXRayDataFactory(() =>
            {
                var xrayIo = new XrayIO();
                xrayIo.OpenForReading(_dataSource.XRayFile);
                var data = new SpatialXRayData(_dbConnectionFactory, xrayIo, _dataSource.TileSetId);
                return new Owned<ISpatialXRayData>(data, data);
            });
        }
    }
}
