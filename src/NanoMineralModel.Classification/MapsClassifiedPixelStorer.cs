/*
 * Writes classified measurement points into an X-ray database context for one tile set, behind the
 * IResultImagesUpdater interface. UpdateSpatialData stamps each point with the tile set id, links
 * its classification to the point and queues both in the context. Nothing reaches the database
 * until SaveAndClose calls SaveChanges. The image, element and unclassified pyramid hooks of the
 * interface take no action here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification
{
    public class MapsClassifiedPixelStorer : IResultImagesUpdater
    {
        private readonly IXRayDbContext _destinationContext;
        private readonly Guid _tileSetId;
        private readonly IDbTransaction _externalTransaction;

        public MapsClassifiedPixelStorer(IXRayDbContext destinationContext, Guid tileSetId, IDbTransaction externalTransaction)
        {
            _destinationContext = destinationContext;
            _tileSetId = tileSetId;
            _externalTransaction = externalTransaction;
        }

        public void UpdateSpatialData(IClassifiedPoint classification)
        {
            // The classification takes the point's Id as it stands at this moment, so that Id must
            // already be assigned before the call.
            classification.MeasuredPoint.TileSetId = _tileSetId;
            classification.Classification.MeasuredPointId = classification.MeasuredPoint.Id;
            _destinationContext.MeasuredPoints.Add(classification.MeasuredPoint);
            ((XRayDbContext)_destinationContext).PixelClassifications.Add(classification.Classification);
        }

        public void SaveAndClose(ManualResetEvent cancel)
        {
            _destinationContext.SaveChanges();
        }

        public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues)
        {
        }

        public void UpdateUnclassifiedPyramid(IImageRegion region, double value)
        {
        }

        public void UnlockElementImagesAfterUpdatesComplete()
        {
        }

        public void ClassificationFinished()
        {
        }

        public void BlankImages()
        {
        }

        public void LockImagesToPrepareForUpdates()
        {
        }

        public void UnlockImagesAfterUpdatesComplete()
        {
        }
    }
}
