/*
 * Loads a measurement's mineral, element, texture and unclassified image pyramids from disk and
 * serves them for painting, point lookups, BSE histograms and per-mineral region statistics.
 * LoadData must complete first: on a background task it fills the pyramid dictionaries, builds a
 * TileImageProvider whose NanoTileRenderer reads those pyramids, and wraps it in an ImagePyramid
 * whose detail-updated event is relayed as DetailUpdated. Loading, rendering, tile export, low-res
 * recaching and disposal take the same lock, so they never interleave; the point, histogram and
 * statistics queries read the dictionaries without it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Utils;
using RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess;
using NanoAppLib.ProcessedResultsRendering;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using Nano.Utils.Common.Collections;
using NanoMineralModel;
using NanoMineralModel.Classification;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using PyramidRenderer;
using PyramidRenderer.Shaders;
using PyramidRenderer.Various;

namespace NanoAppLib.Classification
{
    public sealed class ProcessedResultsCompositionPyramids : IProcessedResultsCompositionLayers, IDisposable
    {
        /// <summary>
        /// Guards the fields LoadData assigns, and the provider and image pyramid state that
        /// painting, export, recaching and Dispose use.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IMineralDatabase _mineralDatabase;
        private readonly IElementDatabase _elementDatabase;
        private readonly PyramidDataPaths _pyramidDataPaths;
        private readonly PyramidImageCache _pyramidImageCache;
        private readonly IPyramidInfoLoader _pyramidInfoLoader;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;

        /// <summary>
        /// These dictionaries stay null until LoadData has run, so any member that reads them
        /// before that throws a NullReferenceException.
        /// </summary>
        private Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo> _mineralPyramids;
        private Dictionary<int, IPyramidInfo> _elementPyramids;
        private Dictionary<TextureLayer, IPyramidInfo> _texturePyramids;
        /// <summary>
        /// Stays null when the unclassified pyramid folder does not exist on disk.
        /// </summary>
        private IPyramidInfo _unclassifiedPyramidInfo;
        private TileImageProvider _imagePyramidTileProvider;
        private ImagePyramid _imagePyramid;
        /// <summary>
        /// Raw accessors exist only for mineral, texture and unclassified pyramids, not for
        /// elements; Dispose releases these.
        /// </summary>
        private Dictionary<SolidSolutionCompositionalRangeId, IRawPyramidAccess> _mineralPyramidsRawAccess;
        private Dictionary<TextureLayer, IRawPyramidAccess> _texturePyramidsRawAccess;
        private IRawPyramidAccess _unclassifiedPyramidRawAccess;
        private readonly IBseReporting _bseReporting;
        private readonly IEmptyTileManager _emptyTileManager;
        /// <summary>
        /// One ImageAttributes instance is shared by every Paint call and is disposed in Dispose.
        /// </summary>
        private readonly ImageAttributes _imageAttributes = new ImageAttributes();

        /// <summary>
        /// Set from the BSE texture pyramid's overall size during LoadData; it stays an empty size
        /// before that.
        /// </summary>
        public Size MeasurementSize { get; private set; }

        public ProcessedResultsCompositionPyramids(IMineralDatabase mineralDatabase,
            IElementDatabase elementDatabase,
            PyramidDataPaths pyramidDataPaths,
            PyramidImageCache pyramidImageCache,
            IPyramidInfoLoader pyramidInfoLoader,
            IRawPyramidAccessFactory rawPyramidAccessFactory,
            IBseReporting bseReporting,
            IEmptyTileManager emptyTileManager)
        {
            _mineralDatabase = mineralDatabase;
            _elementDatabase = elementDatabase;
            _pyramidDataPaths = pyramidDataPaths;
            _pyramidImageCache = pyramidImageCache;
            _pyramidInfoLoader = pyramidInfoLoader;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
            _bseReporting = bseReporting;
            _emptyTileManager = emptyTileManager;
        }

        public event EventHandler DetailUpdated;

        public Task LoadData()
        {
            // The work runs on the thread pool, so callers must await the returned task before
            // using any other member.
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    // We need to include any pyramids for minerals that were scanned but not necessarily included in the
                    // composition, which could be more than what the user has specified in the Minerals Database, since multiple systems
                    // can use the same mineral database but not be aware of each other. Therefore we check if the pyramid exists on disk
                    // as the means of determining whether we should load it or not.
                    _mineralPyramids = _mineralDatabase.SolidSolutionCompositionalRangeIds
                        .SelectMany(kvp => kvp.Value)
                        .Where(x =>
                            Directory.Exists(_pyramidDataPaths.PathToMineralPyramid(x.AsUniqueString())))
                        .ToDictionary(x => x, x => _pyramidInfoLoader.LoadFromPath(_pyramidDataPaths.PathToMineralPyramid(x.AsUniqueString())));

                    // One raw accessor per loaded mineral pyramid, under the same key, so
                    // statistics can read pixel data per mineral.
                    _mineralPyramidsRawAccess = _mineralPyramids
                        .ToDictionary(kvp => kvp.Key, kvp => _rawPyramidAccessFactory.Create(kvp.Value));

                    // Checks atomic numbers 1 through MaxAtomicNumber inclusive; for example, a
                    // MaxAtomicNumber of 3 probes 1, 2 and 3. An element is kept only if its
                    // folder exists and holds more than one subdirectory, so a folder with a
                    // single subdirectory is skipped.
                    _elementPyramids = Enumerable.Range(1, _elementDatabase.MaxAtomicNumber)
                        .Select(atomicNumber => new { atomicNumber, path = _pyramidDataPaths.PathToElementPyramid(atomicNumber) })
                        .Where(x => Directory.Exists(x.path))
                        .Where(x => Directory.EnumerateDirectories(x.path).Count() > 1)
                        .ToDictionary(x => x.atomicNumber, x => _pyramidInfoLoader.LoadFromPath(x.path));

                    // Runs before TexturePyramidsOnDisk, so the texture listing below sees folder
                    // names as they are after this update.
                    _pyramidDataPaths.UpdateLegacyFolderNames();

                    // If two listed names map to the same TextureLayer, ToDictionary throws on the
                    // duplicate key.
                    _texturePyramids = _pyramidDataPaths.TexturePyramidsOnDisk()
                        .Select(texture => TextureLayer.GetOrCreate(texture))
                        .Select(texture => new { texture, path = _pyramidDataPaths.PathToTextureLayerPyramid(texture) })
                        .ToDictionary(x => x.texture, x => _pyramidInfoLoader.LoadFromPath(x.path));

                    _texturePyramidsRawAccess = _texturePyramids
                        .ToDictionary(kvp => kvp.Key, kvp => _rawPyramidAccessFactory.Create(kvp.Value));

                    // Must run before the renderer is built, because the renderer receives
                    // _unclassifiedPyramidInfo as it stands at that moment.
                    ReloadUnclassifiedPyramidIfRequired();

                    // A BSE texture pyramid is required; without one the indexer throws
                    // KeyNotFoundException and the returned task faults. Its tile size and overall
                    // size set the geometry for everything that follows.
                    var bsePyramid = _texturePyramids[TextureLayer.Bse];

                    MeasurementSize = bsePyramid.OverallSize;

                    // The renderer is handed the same dictionary instances this class holds,
                    // together with the shared tile caches from the pyramid image cache.
                    _imagePyramidTileProvider = new TileImageProvider(
                        _pyramidDataPaths.ContainingFolder,
                        bsePyramid.TileSize,
                        _pyramidImageCache.SharedTileImageCache8B,
                        _pyramidImageCache.SharedTileImageCache32B,
                        _pyramidImageCache.SharedCompoundTileImageCache,
                        new NanoTileRenderer(new MultiChannelCorrelatorEx(new MultiChannelCorrelator(bsePyramid.TileSize, true, false)),
                            new TextureLayerRenderer(new SmartOverlayShader(bsePyramid.TileSize)),
                            new RangeFilterShader(bsePyramid.TileSize),
                            _mineralPyramids,
                            _elementPyramids,
                            _elementDatabase,
                            _texturePyramids,
                            _unclassifiedPyramidInfo,
                            _bseReporting, _emptyTileManager));

                    // Covers the whole measurement, from the origin to the BSE overall size.
                    _imagePyramid = new ImagePyramid(bsePyramid.TileSize, Point.Empty, bsePyramid.OverallSize, _imagePyramidTileProvider);
                    // Subscribed so cache detail updates reach DetailUpdated listeners; Dispose
                    // detaches the handler again.
                    _imagePyramid.DetailCacheUpdated += PyramidOnDetailUpdated;
                }
            });
        }

        public IEnumerable<int> BaseLayerElementImagesAvailable()
        {
            return _elementPyramids.Keys;
        }

        public Histogram8Bit GetBseHistogram(IImageRegion region)
        {
            return _texturePyramidsRawAccess[TextureLayer.Bse].GetHistogram(region);
        }

        /// <summary>
        /// Takes the level count from whichever mineral pyramid the dictionary enumerates first.
        /// With no minerals it falls back to the unclassified pyramid, whose info is null if that
        /// folder was absent.
        /// </summary>
        public int NumPyramidLevels
        {
            get
            {
                if (!_mineralPyramids.Any())
                {
                    return _unclassifiedPyramidInfo.Levels;
                }
                return _mineralPyramids.First().Value.Levels;
            }
        }

        void ReloadUnclassifiedPyramidIfRequired()
        {
            var unclassifiedPyramidPath = _pyramidDataPaths.PathToUnclassifiedLayerPyramid();
            // The null check turns repeat calls into no-ops once the unclassified pyramid has been
            // loaded.
            if (_unclassifiedPyramidRawAccess == null && Directory.Exists(unclassifiedPyramidPath))
            {
                _unclassifiedPyramidInfo = _pyramidInfoLoader.LoadFromPath(unclassifiedPyramidPath);
                _unclassifiedPyramidRawAccess = _rawPyramidAccessFactory.Create(_unclassifiedPyramidInfo);
            }

        }

        public Dictionary<TextureLayer, byte> GetTexturalValuesAtPoint(Point coordinate)
        {
            // Reads every loaded texture layer at the same coordinate and returns one byte per
            // layer.
            return _texturePyramidsRawAccess.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GetValueAtPoint(coordinate));
        }

        public byte GetTexturalValueAtPoint(TextureLayer layer, Point coordinate)
        {
            return _texturePyramidsRawAccess[layer].GetValueAtPoint(coordinate);
        }

        public void RenderImage(RenderParams renderParams, DisplayOptions displayOptions)
        {
            // Defaults to allowing the low-resolution fallback.
            RenderImage(renderParams, displayOptions, true);
        }

        public void RenderImage(RenderParams renderParams, DisplayOptions displayOptions, bool enableLowResFallback)
        {
            lock (_lock)
            {
                // Options are set and painted within one lock, so concurrent renders with
                // different options cannot paint with each other's settings.
                _imagePyramidTileProvider.DisplayOptions = displayOptions;

                _imagePyramid.Paint(
                    renderParams.SourceArea,
                    renderParams.DestinationArea,
                    renderParams.Graphics,
                    _imageAttributes,
                    enableLowResFallback,
                    false);
            }
        }

        public void ExportTile(Graphics gfx, Point startPoint,
            Size expectedSize,
            Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush)
        {
            lock (_lock)
            {
                // The destination always starts at the graphics origin, whatever source point is
                // exported.
                var drawRectangle = new Rectangle(new Point(0, 0), destTileImageSize);

                // The caller's clip is saved and restored in finally, so the Graphics is left as
                // it was even if Paint throws.
                var oldClip = gfx.ClipBounds;
                try
                {
                    // Intersecting with expectedSize cuts off anything beyond it. For example, a
                    // 512x512 destination with an expectedSize of 300x512 keeps only the left 300
                    // columns.
                    gfx.SetClip(new Rectangle(new Point(0, 0), expectedSize), System.Drawing.Drawing2D.CombineMode.Intersect);
                    // Low-res fallback is disabled here, unlike RenderImage's default.
                    _imagePyramid.Paint(new Rectangle(startPoint, srcTileImageSize), drawRectangle, gfx, _imageAttributes, false, false);
                }
                finally
                {
                    gfx.SetClip(oldClip);
                }
            }
        }

        void PyramidOnDetailUpdated(object sender, EventArgs eventArgs)
        {
            DetailUpdated?.Invoke(this, eventArgs);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_imagePyramid != null)
                {
                    // Detached before disposal so no further detail updates are relayed from a
                    // disposed pyramid.
                    _imagePyramid.DetailCacheUpdated -= PyramidOnDetailUpdated;
                    _imagePyramid.Dispose();
                    _imagePyramid = null;
                }

                if (_imagePyramidTileProvider != null)
                {
                    _imagePyramidTileProvider.Dispose();
                    _imagePyramidTileProvider = null;
                }

                foreach (var value in _texturePyramidsRawAccess.Values)
                {
                    value.Dispose();
                }

                foreach (var value in _mineralPyramidsRawAccess.Values)
                {
                    value.Dispose();
                }

                // Null when no unclassified pyramid was found at load time.
                _unclassifiedPyramidRawAccess?.Dispose();
                _imageAttributes.Dispose();
            }
        }

        public void RecacheLowResFallback(DisplayOptions displayOptions)
        {
            lock (_lock)
            {
                // Applies the new display options, then requests the provider's image at 0, 0, 0
                // with the flag set, all under the lock.
                _imagePyramidTileProvider.DisplayOptions = displayOptions;
                _imagePyramidTileProvider.GetImage(0, 0, 0, true);
            }
        }

        public IEnumerable<TextureLayer> TextureLayersAvailable()
        {
            return _texturePyramidsRawAccess.Keys;
        }

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(
            Rectangle region,
            int pyramidDetailLevelReduction,
            IProgressDisplay progressDisplay,
            CancellationToken cancellationToken)
        {

            // With no mineral pyramids the calculator is skipped, and the whole region is reported
            // as Unclassified with a value of 255 and an all-white BSE histogram built with 1.
            if (!_mineralPyramids.Any())
            {
                return new Dictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics>
                {
                    {
                        SolidSolutionCompositionalRangeId.Unclassified, new ImageRegionStatistics(255, Histogram8Bit.CreateAllWhiteBse(1))
                    }
                };
            }
            // The calculator receives every mineral accessor plus the unclassified accessor, keyed
            // as Unclassified. That value is null if no unclassified pyramid was loaded. The BSE
            // accessor is passed as well.
            var calculator = new ImageStatisticsCalculator(
                _mineralPyramidsRawAccess
                    .Concat(new[]
                    {
                        Rendario.Applications.NanoMineral.Utils.KeyValuePair.Create(SolidSolutionCompositionalRangeId.Unclassified, _unclassifiedPyramidRawAccess)
                    })
                    .ToDictionary(),
                _texturePyramidsRawAccess[TextureLayer.Bse]);

            // The reduction is capped at the first texture pyramid's level count minus one. With 6
            // levels the cap is 5, so a requested 8 becomes 5 and a requested 3 stays 3; only the
            // upper bound is enforced.
            var maxPyramidDetailLevelReduction = _texturePyramids.First().Value.Levels - 1;

            var clampedPyramidDetailLevelReduction = Math.Min(maxPyramidDetailLevelReduction, pyramidDetailLevelReduction);
            var results = calculator.GetStatisticsForRegion(region, clampedPyramidDetailLevelReduction, progressDisplay, cancellationToken);

            // On cancellation the method returns null rather than partial results, so callers must
            // handle a null return.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            return results;
        }
    }
}
