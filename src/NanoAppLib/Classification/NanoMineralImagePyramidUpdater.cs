/*
 * Gathers classification results, element concentrations and unclassified regions into on-disk
 * image pyramids by queuing updates per pyramid and pushing them out in one batch. Each classified
 * point is matched to a mineral database entry and queued twice: as a count of 1 on that entry's
 * grayscale pyramid and as the entry's colour on one shared colour pyramid. Grayscale pyramids are
 * created lazily, one per key, and each gets its own UpdateQueue. The queues are flushed together
 * by SaveAndClose or UnlockElementImagesAfterUpdatesComplete. Separately, the BSE texture pyramid
 * can be copied in and a byte histogram of it built on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Utils;
using NanoAppLib.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using Nano.Utils.Common.Collections;

namespace NanoAppLib.Classification
{
    public class NanoMineralImagePyramidUpdater : IResultImagesBuilder, IResultImagesUpdater, IDisposable
    {
        private readonly IMineralDatabase _mineralDatabase;
        private readonly Size _imageSize;

        private readonly string _imagesFolder;
        private readonly PyramidImageCache _pyramidImageCache;
        private readonly GrayScalePyramid.Factory _grayScalePyramidFactory;
        private readonly INormalisedImageGenerator _normalisedImageGenerator;
        private readonly PyramidDataPaths _pyramidDataPaths;
        private readonly IColourPyramid _mergedMineralPyramid;
        /// <summary>
        /// Holds colour updates for the merged pyramid until FlushPyramidUpdates runs.
        /// </summary>
        private readonly UpdateQueue<Color> _mergedMineralPyramidQueuedUpdates;
        /// <summary>
        /// One queue per grayscale pyramid instance. This works as a key because each Lazy below
        /// yields a single pyramid object per path.
        /// </summary>
        private readonly ConcurrentDictionary<IGrayScalePyramid, UpdateQueue<double>> _grayScaleQueuedUpdates;
        private Histogram _bseHistogram;
        /// <summary>
        /// Set by StartGeneratingBseHistogram. While it is null, TryGetBseHistogram reports that no
        /// histogram exists.
        /// </summary>
        private Task _bseHistoLoadTask;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;
        private readonly IPorosityImageGenerator _porosityImageGenerator;
        /// <summary>
        /// Values are Lazy so that threads racing through GetOrAdd for the same key end up sharing
        /// one pyramid, not opening the file twice.
        /// </summary>
        private readonly ConcurrentDictionary<SolidSolutionCompositionalRangeId, Lazy<IGrayScalePyramid>> _mineralPyramids = new ConcurrentDictionary<SolidSolutionCompositionalRangeId, Lazy<IGrayScalePyramid>>();
        private readonly ConcurrentDictionary<int, Lazy<IGrayScalePyramid>> _elementPyramids = new ConcurrentDictionary<int, Lazy<IGrayScalePyramid>>();
        private readonly ConcurrentDictionary<TextureLayer, Lazy<IGrayScalePyramid>> _texturePyramids = new ConcurrentDictionary<TextureLayer, Lazy<IGrayScalePyramid>>();
        private readonly Lazy<IGrayScalePyramid> _unclassifiedPyramid = new Lazy<IGrayScalePyramid>();
        /// <summary>
        /// Each thread starts from the extreme opposite value, so the first rate it sees replaces
        /// it. trackAllValues is true so the values from all threads can be read together.
        /// </summary>
        private ThreadLocal<double> _maxCountRate = new ThreadLocal<double>(() => Double.MinValue, true);
        private ThreadLocal<double> _minCountRate = new ThreadLocal<double>(() => Double.MaxValue, true);

        public delegate NanoMineralImagePyramidUpdater Factory(IMineralDatabase mineralDatabase,
            IMeasurementDataSource measurementDataSource,
            IXRayDbContext destinationContext,
            Size imageSize,
            String imagesFolder);

        public NanoMineralImagePyramidUpdater(IMineralDatabase mineralDatabase,
            INormalisedImageGenerator normalisedImageGenerator,
            Size imageSize,
            String imagesFolder,
            PyramidImageCache pyramidImageCache,
            ColourPyramid.Factory colourPyramidFactory,
            GrayScalePyramid.Factory grayScalePyramidFactory,
            IRawPyramidAccessFactory rawPyramidAccessFactory,
            IPorosityImageGenerator porosityImageGenerator)
        {
            _mineralDatabase = mineralDatabase;
            _imageSize = imageSize;
            _imagesFolder = imagesFolder;
            _pyramidImageCache = pyramidImageCache;
            _grayScalePyramidFactory = grayScalePyramidFactory;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
            _porosityImageGenerator = porosityImageGenerator;
            _normalisedImageGenerator = normalisedImageGenerator;
            _pyramidDataPaths = new PyramidDataPaths(imagesFolder);
            // Emptied before any pyramid below is built on it, so they start with no cached tiles.
            pyramidImageCache.Clear();
            _mergedMineralPyramid = colourPyramidFactory(_pyramidDataPaths.PathToMergedCompositionalRangePyramid, _imageSize, pyramidImageCache);
            _mergedMineralPyramidQueuedUpdates = new UpdateQueue<Color>(_mergedMineralPyramid);
            _grayScaleQueuedUpdates = new ConcurrentDictionary<IGrayScalePyramid, UpdateQueue<double>>();
            // The unclassified layer is lazy too, so its pyramid is only created on the first
            // UpdateUnclassifiedPyramid call.
            _unclassifiedPyramid = CreateLazyGrayScalePyramid(_pyramidDataPaths.PathToUnclassifiedLayerPyramid());
        }

        /// <summary>
        /// Releases every pyramid that exists. Queued updates are not flushed here.
        /// </summary>
        public void Dispose()
        {
            Dispose(_mergedMineralPyramid);
            // IsValueCreated is checked so that disposing never creates the unclassified pyramid
            // just to dispose it.
            Dispose(_unclassifiedPyramid.IsValueCreated ? _unclassifiedPyramid.Value : null);
            _mineralPyramids?.Values.ForEach(pyramid => Dispose(pyramid.Value));
            _elementPyramids?.Values.ForEach(pyramid => Dispose(pyramid.Value));
            _texturePyramids?.Values.ForEach(pyramid => Dispose(pyramid.Value));

            _minCountRate?.Dispose();
            _maxCountRate?.Dispose();
        }

        /// <summary>
        /// Skips null and any pyramid that does not implement IDisposable.
        /// </summary>
        private static void Dispose(object potentialDisposable)
        {
            (potentialDisposable as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The value argument is not read. Each region adds 1 to the unclassified layer.
        /// </summary>
        public void UpdateUnclassifiedPyramid(IImageRegion region, double value)
        {
            IGrayScalePyramid pyramid = _unclassifiedPyramid.Value;
            ScheduleUpdate(pyramid, region, 1);
        }

        public void UpdateSpatialData(IClassifiedPoint classification)
        {
            // Linear search of all entries for every point. The ?. comparisons let an entry with
            // no solid solution or no range match only a classification whose id is also null.
            CompositionalRangeEntry entry = _mineralDatabase.Entries.FirstOrDefault(e => e.Id.SolidSolution?.Id == classification.Classification.SolidSolutionId && e.Id.CompositionalRange?.Id == classification.Classification.CompositionalRangeId);
            if (entry == null)
            {
                // A point with no matching entry updates neither pyramid.
                return;
            }

            MeasuredPoint point = classification.MeasuredPoint;
            // Without a stored mask, regionMask stays null and the region is built from the
            // rectangle alone.
            Byte[,,] regionMask = point.RepresentedRegionMask == null ? null : XrayMaskFactory.DecompressRepresentedRegionMask(point.RepresentedRegionMask, point.RepresentedRegion);
            IImageRegion region = new ImageRegion(point.RepresentedRegion, new[] { new RegionSegment(point.RepresentedRegion, regionMask) });
            // Adds a count of 1 to this entry's own pyramid. The pyramid is created on first use
            // through Value.
            ScheduleUpdate(_mineralPyramids.GetOrAdd(entry.Id, CreateLazyMineralPyramid).Value, region, 1);
            // The merged pyramid receives the entry's colour at compositional-range reporting
            // level.
            ScheduleUpdate(_mergedMineralPyramid, region, entry.Colour[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange]);
        }

        public void CopyExistingFiles(String dataDirectory, String measurementId, Action<Double> progressUpdate)
        {
            // Source is the measurement's BSE pyramid under dataDirectory. The target is this
            // images folder's BSE texture layer, which StartGeneratingBseHistogram later reads.
            String sourceBsePyramid = BsePyramid.PyramidDirectory(dataDirectory, measurementId);
            String targetBsePyramid = _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse);
            FileHelpers.CopyDirectoryForce8Bit(sourceBsePyramid, targetBsePyramid, progressUpdate);
        }

        /// <summary>
        /// Always true for this builder.
        /// </summary>
        public bool NeedToGeneratePreProcessedFiles => true;
            

        /// <summary>
        /// Each atomic number gets its own pyramid. Concentrations of zero or below are dropped by
        /// ScheduleUpdate.
        /// </summary>
        public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues)
        {
            foreach (var elementValue in elementValues)
            {
                int atomicNumber = elementValue.AtomicNumber;
                double concentration = elementValue.Concentration;
                var pyramid = _elementPyramids.GetOrAdd(atomicNumber, CreateLazyElementPyramid).Value;
                ScheduleUpdate(pyramid, imageRegion, concentration);
            }
        }

        public void UnlockElementImagesAfterUpdatesComplete()
        {
            FlushPyramidUpdates();
        }

        /// <summary>
        /// Only the merged colour pyramid has a queue. Passing any other pyramid fails the
        /// Trace.Assert.
        /// </summary>
        private void ScheduleUpdate(IColourPyramid pyramid, IImageRegion region, Color colour)
        {
            Trace.Assert(pyramid == _mergedMineralPyramid);
            _mergedMineralPyramidQueuedUpdates.Add(region, colour);
        }

        private void ScheduleUpdate(IGrayScalePyramid pyramid, IImageRegion region, Double value)
        {
            // The queue is created even when the value is not queued, so the pyramid still takes
            // part in the next flush.
            UpdateQueue<double> queue = _grayScaleQueuedUpdates.GetOrAdd(pyramid, UpdateQueue<double>.Create);
            // Non-positive values add nothing. For example, a concentration of 0 is skipped, while
            // 0.2 is queued.
            if (value > 0)
            {
                queue.Add(region, value);
            }
        }

        public void ClassificationFinished()
        {
        }

        private Lazy<IGrayScalePyramid> CreateLazyTexturePyramid(TextureLayer textureLayer)
        {
            String pyramidPath = _pyramidDataPaths.PathToTextureLayerPyramid(textureLayer);
            return CreateLazyGrayScalePyramid(pyramidPath);
        }

        private Lazy<IGrayScalePyramid> CreateLazyElementPyramid(int elementAtomicNumber)
        {
            String pyramidPath = _pyramidDataPaths.PathToElementPyramid(elementAtomicNumber);
            return CreateLazyGrayScalePyramid(pyramidPath);
        }

        private Lazy<IGrayScalePyramid> CreateLazyMineralPyramid(SolidSolutionCompositionalRangeId compositionalRangeId)
        {
            String pyramidPath = _pyramidDataPaths.PathToMineralPyramid(compositionalRangeId.AsUniqueString());
            return CreateLazyGrayScalePyramid(pyramidPath);
        }

        private Lazy<IGrayScalePyramid> CreateLazyPorosityPyramid(SolidSolutionCompositionalRangeId compositionalRangeId)
        {
            // compositionalRangeId is not used, so every id maps to the same porosity pyramid
            // path.
            String pyramidPath = _pyramidDataPaths.PathToPorosityPyramid();
            return CreateLazyGrayScalePyramid(pyramidPath);
        }

        /// <summary>
        /// ExecutionAndPublication runs the factory once per Lazy even when several threads read
        /// Value at the same time.
        /// </summary>
        private Lazy<IGrayScalePyramid> CreateLazyGrayScalePyramid(string pyramidPath) => new Lazy<IGrayScalePyramid>(() => _grayScalePyramidFactory(pyramidPath, _imageSize, _pyramidImageCache), LazyThreadSafetyMode.ExecutionAndPublication);

        public void BlankImages()
        {
        }


        public void LockImagesToPrepareForUpdates()
        {
        }

        public void UnlockImagesAfterUpdatesComplete()
        {
        }

        /// <summary>
        /// The cancel event is not checked; the flush always runs to the end.
        /// </summary>
        public void SaveAndClose(ManualResetEvent cancel)
        {
            FlushPyramidUpdates();
        }

        /// <summary>
        /// Reads every tile value of the BSE texture pyramid on a thread-pool thread and counts it
        /// into a 256-bin histogram. The result is also stored in _bseHistogram for
        /// TryGetBseHistogram.
        /// </summary>
        public Task<Histogram> StartGeneratingBseHistogram()
        {
            Task<Histogram> loadHistogramTask = Task.Run(() =>
            {
                IntegralHistogram8Bit histogram = new IntegralHistogram8Bit();
                String pyramidPath = _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse);
                IPyramidInfo pyramidInfo = new PyramidInfoLoader().LoadFromPath(pyramidPath);
                using (IRawPyramidAccess rawAccess = _rawPyramidAccessFactory.Create(pyramidInfo))
                {
                    foreach (float value in rawAccess.GetDataByTiles())
                    {
                        // The cast truncates fractions, so 127.9 is counted in bin 127.
                        Byte greyValue = (Byte)value;
                        histogram.Increment(greyValue);
                    }

                    _bseHistogram = new Histogram(histogram);
                }

                return _bseHistogram;
            });
            _bseHistoLoadTask = loadHistogramTask;
            return loadHistogramTask;
        }

        /// <summary>
        /// Blocks until the histogram task ends if one was started. It returns false when no task
        /// exists, when the task faulted, or when no histogram was stored.
        /// </summary>
        public Boolean TryGetBseHistogram(out Histogram bseHistogram)
        {
            if (_bseHistoLoadTask == null)
            {
                bseHistogram = null;
                return false;
            }

            if (!_bseHistoLoadTask.IsCompleted)
            {
                // WaitAny does not rethrow a task's exception, which is why the fault is checked
                // separately below.
                Task.WaitAny(_bseHistoLoadTask);
            }

            if (_bseHistoLoadTask.IsFaulted)
            {
                bseHistogram = null;
                return false;
            }

            bseHistogram = _bseHistogram;
            return bseHistogram != null;
        }

        /// <summary>
        /// The merged colour queue and every grayscale queue are flushed concurrently. Each queue
        /// belongs to a different pyramid.
        /// </summary>
        private void FlushPyramidUpdates()
        {
            IEnumerable<IUpdateQueue> queues = new IUpdateQueue[]{_mergedMineralPyramidQueuedUpdates}
                .Concat(_grayScaleQueuedUpdates
                    .Select(queuedUpdate => queuedUpdate.Value));
            Parallel.ForEach(queues, pyramidQueue => pyramidQueue.Flush());
        }
    }
}
