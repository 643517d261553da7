/*
 * Contracts for producing result images from a measurement. An updater takes classification,
 * element and unclassified values per point or region. It has lock and unlock calls named for
 * before and after a batch of updates, and SaveAndClose, which is given a ManualResetEvent for
 * cancelling. A builder adds copying existing files from a data directory and producing a BSE
 * histogram, either as a task or by a try-get. The factory builds one for a measurement, its
 * mineral database and a destination database context inside an external transaction. The porosity
 * generator draws porosity into a grey pyramid over ROI rectangles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IResultImagesUpdater
    {
        void UpdateSpatialData(IClassifiedPoint classification);
        void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues);
        void UpdateUnclassifiedPyramid(IImageRegion region, double value);
        void UnlockElementImagesAfterUpdatesComplete();
        void ClassificationFinished();
        void BlankImages();
        void LockImagesToPrepareForUpdates();
        void UnlockImagesAfterUpdatesComplete();
        void SaveAndClose(ManualResetEvent cancel);
    }

    public interface IResultImagesBuilder : IResultImagesUpdater
    {
        void CopyExistingFiles(string dataDirectory, string measurementId, Action<double> progressUpdate);
        bool NeedToGeneratePreProcessedFiles { get; }
        Task<Histogram> StartGeneratingBseHistogram();
        bool TryGetBseHistogram(out Histogram bseHistogram);
    }

    public interface IResultImagesBuilderFactory
    {
        IResultImagesBuilder Create(IMeasurementData measurementData, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource,
            IXRayDbContext destinationContext, IDbTransaction externalTransaction, Size imageSize, string imagesFolder, IProgressDisplay progressDisplay);
    }

    public interface IPorosityImageGenerator
    {
        void GeneratePorosityImage(IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid, ICollection<Rectangle> roiRegions);
    }
}
