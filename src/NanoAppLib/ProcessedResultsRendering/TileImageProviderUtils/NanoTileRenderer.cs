/*
 * Works out how each pyramid tile should be drawn for the current display options and returns a
 * callback that names the tile files to load and then renders them. ConfigureRenderCallback builds
 * colour layers from mineral or element options and drops layers that have no pyramid or whose
 * tile is all black. It then picks a texture pyramid or a single layer's pyramid, and gets the BSE
 * threshold preview ranges from ConfigureRenderFilter. RenderStyleFactory chooses the render type
 * from these. None yields a callback that paints black; any other type yields a callback whose
 * RenderManager queue is built up front. Render expects the images loaded from FilesRequired, each
 * tagged with its integer render type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers;
using Nano.Utils.Common.Collections;
using NanoMineralModel;
using PyramidRenderer.Shaders;
using PyramidRenderer.Various;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils 
{
    public class NanoTileRenderer : ITileRenderer
    {
        /// <summary>
        /// Used when the render type is None: it asks for no tile files and fills the whole output
        /// with opaque black.
        /// </summary>
        class EmptyTileRenderCallback : ITileRenderCallback
        {
            public IEnumerable<Tuple<string, int>> FilesRequired => new List<Tuple<string, int>>();

            public void Render(IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output)
            {
                using (Graphics g = Graphics.FromImage(output))
                {
                    g.Clear(Color.Black);
                }
            }
        }
        /// <summary>
        /// Holds a render queue that RenderStyleFactory.BuildRenderQueue builds once per tile. The
        /// same call reports the tile files the caller must load and pass back to Render, each
        /// tagged with an integer render type.
        /// </summary>
        class TileRenderCallback : ITileRenderCallback
        {
            private readonly RenderManager _renderManager;

            public IEnumerable<Tuple<String, int>> FilesRequired { get; private set; }

            public TileRenderCallback(Size pyramidTileSize, IMultiChannelCorrelatorEx multiChannelCorrelator, TextureLayerRenderer textureLayerRenderer, RangeFilterShader rangeFilterShader,
                IPyramidInfo texturePyramidInfo, IHeatMap heatMap, RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching textureLayerStretching, ThresholdedHistogram textureLayerHistogram,
                IBseReporting resultReporting, IReadOnlyList<LayerToShow> layersToShow, BseRangeRenderOptions bseRangeRenderOptions,
                int level, int column, int row)
            {
                // The factory fills filesRequired through the out parameter while it builds the
                // queue, so FilesRequired is only known after this call.
                _renderManager = new RenderStyleFactory().BuildRenderQueue(pyramidTileSize, texturePyramidInfo, heatMap, textureLayerStretching, textureLayerHistogram,
                    textureLayerRenderer, rangeFilterShader, resultReporting, layersToShow, multiChannelCorrelator, bseRangeRenderOptions,
                    level, column, row, out List<Tuple<string, int>> filesRequired);
                FilesRequired = filesRequired;
            }

            public void Render(IEnumerable<Tuple<Bitmap, int>> inputImagesLoaded, Bitmap output)
            {
                // The integer tag of each loaded image is cast back to ImageRenderType, so it must
                // be one of that enum's values, as produced by the queue builder.
                List<Tuple<Bitmap, ImageRenderType>> inputs = inputImagesLoaded.Select(
                    i => new Tuple<Bitmap, ImageRenderType>(i.Item1, (ImageRenderType)i.Item2)).ToList();
                // Inputs are added before Render so that the queued render styles can look them up
                // by type; the output bitmap is then written in place.
                _renderManager.AddInput(inputs);
                _renderManager.Render(output);
            }
        }

        private readonly IMultiChannelCorrelatorEx _multiChannelCorrelator;
        private readonly TextureLayerRenderer _textureLayerRenderer;
        private readonly RangeFilterShader _rangeFilterShader;
        /// <summary>
        /// Pyramids are keyed by mineral composition range id here, by atomic number below and by
        /// texture layer further down. Mineral and element lookups use GetOrDefault, while the
        /// texture lookup uses the dictionary indexer.
        /// </summary>
        private readonly IReadOnlyDictionary<SolidSolutionCompositionalRangeId, IPyramidInfo> _mineralPyramids;
        private readonly IReadOnlyDictionary<int, IPyramidInfo> _elementPyramids;
        private readonly IElementDatabase _elementDatabase;
        private readonly IReadOnlyDictionary<TextureLayer, IPyramidInfo> _texturePyramids;
        private readonly IPyramidInfo _unclassifiedPyramidInfo;
        private readonly IBseReporting _bseReporting;
        /// <summary>
        /// Decides whether a layer's tile at a given level, column and row is all black;
        /// FilterCompositionLayers calls it in parallel, one task per layer.
        /// </summary>
        private readonly IEmptyTileManager _emptyTileManager;

        /// <summary>
        /// Fully transparent colour given to a range the shader should discard; its zero alpha also
        /// keeps BseRangeRenderOptions.IsTextureHistogramMode false for that range.
        /// </summary>
        private readonly Color Transparent = Color.FromArgb(0, 0, 0, 0);
        /// <summary>
        /// Preview colours are used only for a threshold whose value has Changed.
        /// </summary>
        private readonly Color _bsePreviewRenderColour;
        private readonly Color _porosityPreviewRenderColour;

        public NanoTileRenderer(
            IMultiChannelCorrelatorEx multiChannelCorrelator,
            TextureLayerRenderer textureLayerRenderer,
            RangeFilterShader rangeFilterShader,
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, IPyramidInfo> mineralPyramids,
            IReadOnlyDictionary<int, IPyramidInfo> elementPyramids,
            IElementDatabase elementDatabase,
            IReadOnlyDictionary<TextureLayer, IPyramidInfo> texturePyramids,
            IPyramidInfo unclassifiedPyramidInfo,
            IBseReporting bseReporting,
            IEmptyTileManager emptyTileManager)
        {
            _multiChannelCorrelator = multiChannelCorrelator;
            _textureLayerRenderer = textureLayerRenderer;
            _rangeFilterShader = rangeFilterShader;
            _mineralPyramids = mineralPyramids;
            _elementPyramids = elementPyramids;
            _elementDatabase = elementDatabase;
            _texturePyramids = texturePyramids;
            _unclassifiedPyramidInfo = unclassifiedPyramidInfo;
            _bseReporting = bseReporting;
            _emptyTileManager = emptyTileManager;
            // Colours are read once per renderer instance, so a changed config value needs a new
            // renderer.
            LoadRenderColourFromAppConfig(out _bsePreviewRenderColour, out _porosityPreviewRenderColour);
        }

        /// <summary> Reads colours from .config and load into render colours used for background and porosity preview</summary>
        private static void LoadRenderColourFromAppConfig(out Color bsePreviewRenderColour, out Color porosityPreviewRenderColour)
        {
            bsePreviewRenderColour = AppConfigColourParser.GetColour("PreviewRender.BSE", "160, 32, 240, 255");
            porosityPreviewRenderColour = AppConfigColourParser.GetColour("PreviewRender.Porosity", "20, 75, 110, 255");
        }

        /// <summary>
        /// Builds the BSE threshold preview settings. The preview is enabled when either threshold
        /// exists, and the texture filter only when the displayed texture is not BSE itself. Both
        /// ranges start as (0, threshold) and are then partitioned; range 1 is porosity and range 2
        /// is background.
        /// </summary>
        public BseRangeRenderOptions ConfigureRenderFilter(DisplayOptions displayOptions,
            IReadOnlyList<LayerToShow> layersToShow)
        {
            //prepare filter colour
            //Set ranges for filtering
            bool previewIsEnabled = _bseReporting?.BackgroundThreshold != null || _bseReporting?.PorosityThreshold != null;
            bool filterBsePyramid = previewIsEnabled && displayOptions.TextureDisplayOptions.TextureLayer != TextureLayer.Bse;
            // With no BSE texture pyramid, FilterPyramidInfo is left null.
            IPyramidInfo bsePyramidInfo = _texturePyramids.ContainsKey(TextureLayer.Bse) ? _texturePyramids[TextureLayer.Bse] : null;

            (var porosityRangeTuple, Color porosityRangeColor) = GetPorosityRangeAndColor();
            (var backgroundRangeTuple, Color backgroundRangeColor) = GetBackgroundRangeAndColor();
           
            // Mutates both tuples in place through ref, so the returned options carry the
            // partitioned ranges.
            PartitionBackgroundAndPorosityRanges(ref backgroundRangeTuple, ref porosityRangeTuple);

            return new BseRangeRenderOptions()
            {
                FilterEnabled = previewIsEnabled,
                TextureFilterEnabled = filterBsePyramid,
                FilterPyramidInfo = bsePyramidInfo,
                FilterRange1 = porosityRangeTuple,
                RangeColor1 = porosityRangeColor,
                FilterRange2 = backgroundRangeTuple,
                RangeColor2 = backgroundRangeColor,
            };
        }

        /// <summary>
        /// Adjust Bse ranges according to logic that each 
        /// bar should extends from their thresholds to previous threshold or 0.
        ///
        /// This method partition bse range between porosity and background if they self-overlap,
        /// exclusively assign bse range to background if porosity range is 0
        /// and vice versa to masked the unused bse range.
        /// Finally pass the adjusted range to render pipeline.
        /// </summary>
        private void PartitionBackgroundAndPorosityRanges(ref Tuple<int, int> bseBackgroundRange, ref Tuple<int, int> porosityRange)
        {
            // With either threshold missing the ranges are left as built; the missing one is
            // already (0,0) with a transparent colour.
            if(_bseReporting?.BackgroundThreshold == null || _bseReporting?.PorosityThreshold == null) return;

            //If both background and porosity is changed, partition the two range so they don't overlaps or skipping
            if (_bseReporting.BackgroundThreshold.Changed && _bseReporting.PorosityThreshold.Changed)
            {
                // Both ranges start at 0, so the lower threshold keeps its range and the higher
                // one starts where the lower ends. Example: background 40 and porosity 100 give
                // background (0,40) and porosity (40,100); background 120 and porosity 60 give
                // porosity (0,60) and background (60,120). Equal thresholds t take the else
                // branch, giving background (t,t).
                if (bseBackgroundRange.Item2 < porosityRange.Item2)
                {
                    porosityRange = new Tuple<int, int>(bseBackgroundRange.Item2, porosityRange.Item2);
                }
                else
                {
                    bseBackgroundRange = new Tuple<int, int>(porosityRange.Item2, bseBackgroundRange.Item2);
                }
            }
            else //Only one of the two values are changed.
            {
                // When neither threshold has Changed, neither branch runs and both ranges keep (0,
                // threshold) with transparent colours.
                if (_bseReporting.BackgroundThreshold.Changed)
                {
                    //porosity range is the unused range, mask with zero (transparent color) make shader discard it. 
                    porosityRange = new Tuple<int, int>(0,0);
                }

                if (_bseReporting.PorosityThreshold.Changed)
                {
                    //background range is the unused range, mask with zero (transparent color) make shader discard it. 
                    bseBackgroundRange = new Tuple<int, int>(0, 0);
                }
            }
        }

        /// <summary>
        /// The range runs from 0 to the current background threshold. Its colour stays transparent
        /// unless the threshold has Changed, so an unchanged threshold reaches the shader but is
        /// discarded. Example: threshold 50, unchanged, gives ((0,50), Transparent).
        /// </summary>
        private (Tuple<int, int>, Color) GetBackgroundRangeAndColor()
        {
            //force evaluate first
            _ = _bseReporting?.BackgroundThreshold?.Changed;
            if (_bseReporting?.BackgroundThreshold == null)
            {
                return (new Tuple<int, int>(0, 0), Transparent); //make shader discard 2nd range by mask it with transparent color
            }

            Color filterColor = Transparent;

            if (_bseReporting.BackgroundThreshold.Changed)
            {
                filterColor = _bsePreviewRenderColour;
            }

            int threshold = _bseReporting.BackgroundThreshold.CurrentValue;
            return (new Tuple<int, int>(0, threshold), filterColor);
        }

        /// <summary>
        /// Mirrors GetBackgroundRangeAndColor for the porosity threshold with the porosity preview
        /// colour; the result becomes FilterRange1 and RangeColor1.
        /// </summary>
        private (Tuple<int, int>, Color) GetPorosityRangeAndColor()
        {
            _ = _bseReporting?.PorosityThreshold?.Changed;
            if(_bseReporting?.PorosityThreshold == null)
            {
                return (new Tuple<int, int>(0, 0), Transparent);  //make shader discard 1st range by mask it with transparent color
            } 

            Color filterColor = Transparent;

            if (_bseReporting.PorosityThreshold.Changed)
            {
                filterColor = _porosityPreviewRenderColour;
            }

            int threshold = _bseReporting.PorosityThreshold.CurrentValue;
            return (new Tuple<int, int>(0, threshold), filterColor);
        }

        /// <summary>
        /// Starts one task per layer that is non-null and has a pyramid, waits for all of them, and
        /// returns in input order the layers whose tile is not all black. Null layers or pyramids
        /// are dropped, and an empty input returns an empty list at once. A check that throws makes
        /// Task.WaitAll throw an AggregateException.
        /// </summary>
        private IReadOnlyList<LayerToShow> FilterCompositionLayers(IReadOnlyList<LayerToShow> compositionLayersToShow, int level, int column, int row)
        {
            // step 1: check if layer ~ all transparent. add result to task list
            var tileWorkerTasks = compositionLayersToShow
                .Where(layerToShow => layerToShow != null && layerToShow.PyramidInfo != null)
                .Select(layerToShow =>
                    new { LayerToShow = layerToShow,
                        IsTileBlackTask = Task.Factory.StartNew(() => _emptyTileManager.IsTileContentAllBlack(layerToShow, level, column, row))})
                .ToList();

            // step 2: wait for all tasks to complete
            Task.WaitAll(tileWorkerTasks.Select(t => t.IsTileBlackTask).ToArray());

            // step 3: assemble result
            return tileWorkerTasks
                .Where(backgroundTaskChecker => backgroundTaskChecker.IsTileBlackTask.Result == false) // result == false means tile not all black
                .Select(s => s.LayerToShow).ToList();
        }
        
        /// <summary>
        /// Entry point per tile. Steps run in order: build layers, drop unready ones, choose the
        /// pyramid, size the tile, drop all-black layers, build the range filter, then pick the
        /// render type.
        /// </summary>
        public ITileRenderCallback ConfigureRenderCallback(DisplayOptions displayOptions, int level, int column, int row)
        {
            var mineralDisplayOptions = displayOptions as MineralDisplayOptions;
            IReadOnlyList<LayerToShow> compositionLayersToShow;
            if (mineralDisplayOptions != null)
            {
                // Each mineral layer takes its colour and name at the current display level. A
                // name equal to "Porosity" marks the layer as porosity; the composition blend
                // later skips such layers, and they stop the single-layer path below.
                List<LayerToShow> mineralLayersToShow = mineralDisplayOptions.MineralLayers.Select(variation => 
                    new LayerToShow(
                        variation.Colour[mineralDisplayOptions.Level],
                        _mineralPyramids.GetOrDefault(variation.Id),
                        variation.Name[mineralDisplayOptions.Level] == "Porosity")).ToList();
                // When enabled, the unclassified layer is appended after all mineral layers.
                if (mineralDisplayOptions.UnclassifiedDisplayOptions.Enabled)
                {
                    mineralLayersToShow.Add(new LayerToShow(mineralDisplayOptions.UnclassifiedDisplayOptions.Color,
                        _unclassifiedPyramidInfo));
                }
                compositionLayersToShow = mineralLayersToShow;
            }
            else //elements
            {
                // Any options that are not MineralDisplayOptions are cast to
                // ElementDisplayOptions, so another subtype throws InvalidCastException. Each
                // atomic number gets its colour from the element database and its element pyramid.
                compositionLayersToShow = ((ElementDisplayOptions)displayOptions)
                    .ElementLayers.Select(atomicNumber => new LayerToShow(
                                                            _elementDatabase.GetElementColour(atomicNumber), 
                                                            _elementPyramids.GetOrDefault(atomicNumber))).ToList();
            }

            compositionLayersToShow = compositionLayersToShow
                .Where(l => l.PyramidInfo != null).ToList(); //Filter out any layers not ready
            IPyramidInfo compositionPyramidInfo;
            IBseReporting reportsConfiguration;
            // A single ready, non-porosity layer with no texture layer is drawn like a texture.
            // Its pyramid becomes the composition pyramid, a grayscale heat map is tinted with the
            // layer colour, and the composition list is emptied so nothing is blended. Example:
            // one mineral layer with TextureLayer null takes this path; two layers, or one
            // porosity layer, do not.
            if (compositionLayersToShow.Count == 1 && 
                displayOptions.TextureDisplayOptions.TextureLayer == null &&
                !compositionLayersToShow.First().IsPorosity
            ) {
                compositionPyramidInfo = compositionLayersToShow[0].PyramidInfo;
                if (displayOptions.TextureDisplayOptions.TextureLayerHeatMap.IsGrayScale)
                {
                    // The tinted heat map is written back into the caller's displayOptions, so the
                    // change outlives this call.
                    displayOptions.TextureDisplayOptions.TextureLayerHeatMap = HeatMapFactory.ApplyColourToGrayScaleHeatmap(
                        displayOptions.TextureDisplayOptions.TextureLayerHeatMap, compositionLayersToShow[0].Colour);
                }

                // The single-layer path passes no report configuration to the render queue.
                reportsConfiguration = null;
                compositionLayersToShow = new LayerToShow[] {};
            }
            else
            {
                var textureLayer = displayOptions.TextureDisplayOptions.TextureLayer;
                // A set texture layer must be a key of _texturePyramids, or the indexer throws
                // KeyNotFoundException. With no texture layer, both the composition pyramid and
                // the report configuration are null.
                compositionPyramidInfo = textureLayer != null ? _texturePyramids[textureLayer] : null;
                reportsConfiguration = textureLayer != null ? _bseReporting : null; //No reporting type texture layer other than BSE
            }
            // Tile size comes from the first layer, else from the composition pyramid, else
            // defaults to 1024 by 1024. It is taken before the all-black filter, so a layer
            // dropped there can still set it.
            Size tileSize = compositionLayersToShow.Any() ? compositionLayersToShow[0].PyramidInfo.TileSize : ((compositionPyramidInfo != null) ? compositionPyramidInfo.TileSize : new Size(1024, 1024));

            var compositionLayersWithContentOnly = //Filter out layers that don't have content
                FilterCompositionLayers(compositionLayersToShow, level, column, row);

            var rangeFilterOptions = ConfigureRenderFilter(displayOptions, compositionLayersWithContentOnly);

            // The factory decides from the pyramid, the remaining layers and the filter options.
            // None means nothing to draw, so the black callback skips loading files and building a
            // queue.
            var imageRendererStyle = RenderStyleFactory.GetRenderType(compositionPyramidInfo, compositionLayersWithContentOnly, rangeFilterOptions);
            switch (imageRendererStyle)
            {
                case RenderStyleFactory.RenderType.None:
                    return new EmptyTileRenderCallback();
                default:
                    return new TileRenderCallback(tileSize, _multiChannelCorrelator, _textureLayerRenderer, _rangeFilterShader,
                        compositionPyramidInfo, displayOptions.TextureDisplayOptions.TextureLayerHeatMap,
                        displayOptions.TextureDisplayOptions.TextureLayerStretching,
                        displayOptions.TextureDisplayOptions.TextureLayerHistogram,
                        reportsConfiguration,  compositionLayersWithContentOnly, rangeFilterOptions,
                        level, column, row);
            }
        }
    }
}
