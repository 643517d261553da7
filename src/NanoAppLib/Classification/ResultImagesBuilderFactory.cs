/*
 * Builds a result-images builder that composes two updaters over the same destination database
 * context. The first is a pyramid image updater made by an injected factory delegate. The second
 * is a classified-pixel storer keyed by the data source's Guid and bound to the caller's external
 * transaction.
 */
using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel.Classification;
using System.Data;
using System.Drawing;

namespace NanoAppLib.Classification
{
    public class ResultImagesBuilderFactory : IResultImagesBuilderFactory
    {
        private readonly NanoMineralImagePyramidUpdater.Factory _pyramidImageUpdaterFactory;

        public ResultImagesBuilderFactory(NanoMineralImagePyramidUpdater.Factory pyramidImageUpdaterFactory)
        {
            _pyramidImageUpdaterFactory = pyramidImageUpdaterFactory;
        }

        /// <summary>
        /// Each call builds new updaters in a fixed order, pyramid updater first and then pixel
        /// storer. Only the pixel storer receives the external transaction, and only the pyramid
        /// updater receives the image size and images folder.
        /// </summary>
        public IResultImagesBuilder Create(
            IMeasurementData measurementData, 
            IMineralDatabase mineralDatabase, 
            IMeasurementDataSource measurementDataSource,
            IXRayDbContext destinationContext, 
            IDbTransaction externalTransaction,
            Size imageSize, 
            string imagesFolder, 
            IProgressDisplay progressDisplay)
        {
            return new ResultImagesBuilderComposite(
                new List<IResultImagesUpdater>
                {
                    _pyramidImageUpdaterFactory(
                        mineralDatabase, 
                        measurementDataSource,
                        destinationContext, 
                        imageSize, 
                        imagesFolder),
                    new MapsClassifiedPixelStorer(
                        destinationContext,
                        measurementDataSource.Guid(),
                        externalTransaction)
                });
        }

    }
}
