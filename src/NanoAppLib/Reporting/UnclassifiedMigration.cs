/*
 * Declares a factory that binds a measurement data source and pyramid data paths into a migration
 * object. That object's single upgrade call takes a message displayer and a cancellation token
 * source.
 */
using System.Threading;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel.Classification;
using NanoMineralModel.Classification.Pyramids;

namespace NanoAppLib.Reporting
{
    public interface IUnclassifiedPyramidGenerationMigrationFactory
    {
        IUnclassifiedPyramidGenerationMigration Create(
            IMeasurementDataSource measurementDataSource,
            PyramidDataPaths pyramidDataPaths);
    }

    public interface IUnclassifiedPyramidGenerationMigration
    {
        void UpgradeIfRequired(IMessageDisplayer messageDisplayer, CancellationTokenSource cancel);
    }
}
