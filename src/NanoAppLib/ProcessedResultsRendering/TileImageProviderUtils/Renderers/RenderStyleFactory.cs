/*
 * Chooses a rendering mode from what is available for a tile and fills a RenderManager queue with
 * the matching chain of stages. It also returns the list of tile files the stages may read. A
 * texture pyramid together with shown layers selects the smart overlay, and either one alone
 * selects the texture or the composition chain. With neither, a range-only chain can still be
 * built. Optional porosity and range-filter stages are inserted according to the layers and
 * BseRangeRenderOptions, and whichever stage is queued last writes the final tile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel;
using PyramidRenderer.Shaders;
using PyramidRenderer.Various;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class RenderStyleFactory
    {
        /// <summary>
        /// None has no matching case in SetupRenderingQueue, so it leaves the queue empty.
        /// </summary>
        public enum RenderType
        {
            None,
            Composition,
            Texture,
            SmartRender,
            RangesOnly
        }

        /// <summary>
        /// The returned manager holds only the style queue. The caller must still add input images
        /// keyed by ImageRenderType before calling Render, because stages fall back to those inputs
        /// when no earlier stage produced their type. filesRequired pairs each tile path with its
        /// image type cast to int.
        /// </summary>
        public RenderManager BuildRenderQueue(
            Size tileSize,
            IPyramidInfo texturePyramidInfo,
            IHeatMap heatMap,
            ImageStretching textureLayerStretching,
            ThresholdedHistogram textureLayerHistogram,
            TextureLayerRenderer textureLayerRenderer,
            RangeFilterShader rangeFilterShader,
            IBseReporting resultReporting,
            IReadOnlyList<LayerToShow> layersToShow,
            IMultiChannelCorrelatorEx multiChannelCorrelatorEx,
            BseRangeRenderOptions bseRangeRenderOptions,
            int level,
            int column,
            int row,
            out List<Tuple<string, int>> filesRequired)
        {
            var renderManager = new RenderManager(tileSize);
            // Files are gathered from every style kind regardless of the render type chosen below.
            // A helper adds nothing when its source is absent, as TextureRenderStyle does without
            // a pyramid and SmartRenderStyle always does.
            filesRequired = GetFilesForRendering(
                    texturePyramidInfo,
                    layersToShow,
                    bseRangeRenderOptions,
                    level,
                    column,
                    row)
                .Select(f => new Tuple<string, int>(f.Item1, (int)f.Item2))
                .ToList();
            SetupRenderingQueue(
                renderManager,
                texturePyramidInfo,
                heatMap,
                textureLayerStretching,
                textureLayerHistogram,
                textureLayerRenderer,
                rangeFilterShader,
                resultReporting,
                layersToShow,
                multiChannelCorrelatorEx,
                bseRangeRenderOptions);

            return renderManager;
        }

        /// <summary>
        /// Copies the options but resets a range to (0,0) when its colour is fully transparent.
        /// Example: RangeColor1 with alpha 0 and FilterRange1 (40,90) yields FilterRange1 (0,0),
        /// while range 2 with an opaque colour is kept. Any property not assigned here keeps its
        /// value from a newly constructed BseRangeRenderOptions.
        /// </summary>
        private BseRangeRenderOptions RemoveRangesForTransparentColours(
            BseRangeRenderOptions bseRangeRenderOptions)
        {
            var options = new BseRangeRenderOptions
            {
                FilterEnabled = bseRangeRenderOptions.FilterEnabled,
                TextureFilterEnabled = bseRangeRenderOptions.TextureFilterEnabled,
            };

            options.FilterRange1 = bseRangeRenderOptions.RangeColor1.A == 0
                ? new Tuple<int, int>(0, 0)
                : bseRangeRenderOptions.FilterRange1;
            options.FilterRange2 = bseRangeRenderOptions.RangeColor2.A == 0
                ? new Tuple<int, int>(0, 0)
                : bseRangeRenderOptions.FilterRange2;
            // Colours and pyramid info are copied unchanged, even for a range that was reset.
            options.RangeColor1 = bseRangeRenderOptions.RangeColor1;
            options.RangeColor2 = bseRangeRenderOptions.RangeColor2;
            options.FilterPyramidInfo = bseRangeRenderOptions.FilterPyramidInfo;

            return options;
        }

        /// <summary>
        /// Phase stages come first, then texture stages. SmartRenderStyle then reads the newest
        /// Phase and Texture buffers. With filtering and a porosity layer the queue is:
        /// composition, range on Phase, range on Texture, texture, smart, porosity. That is six
        /// stages using five scratch buffers.
        /// </summary>
        private void SetupSmartRender(
            RenderManager renderManager,
            IHeatMap heatMap,
            ImageStretching textureLayerStretching,
            ThresholdedHistogram textureLayerHistogram,
            TextureLayerRenderer textureLayerRenderer,
            RangeFilterShader rangeFilterShader,
            IBseReporting resultReporting,
            IReadOnlyList<LayerToShow> layersToShow,
            IMultiChannelCorrelatorEx multiChannelCorrelatorEx,
            BseRangeRenderOptions bseRangeRenderOptions)
        {
            renderManager.AddRenderStyle(new CompositionRenderStyle(renderManager, layersToShow, multiChannelCorrelatorEx), ImageRenderType.Phase);
            if(bseRangeRenderOptions.FilterEnabled)
            {
                renderManager.AddRenderStyle(new BseRangeRenderStyle(renderManager, ImageRenderType.Phase, bseRangeRenderOptions, rangeFilterShader), ImageRenderType.Phase);
                // This range stage runs before TextureRenderStyle, so the texture stage reads the
                // range stage's Texture buffer. Unless TextureFilterEnabled is set, ranges with
                // transparent colours are removed first.
                renderManager.AddRenderStyle(new BseRangeRenderStyle(renderManager, ImageRenderType.Texture, 
                        bseRangeRenderOptions.TextureFilterEnabled ?
                            bseRangeRenderOptions : 
                            RemoveRangesForTransparentColours(bseRangeRenderOptions), 
                        rangeFilterShader), ImageRenderType.Texture);
            }

            renderManager.AddRenderStyle(new TextureRenderStyle(renderManager, textureLayerRenderer, resultReporting,
                heatMap, textureLayerStretching, textureLayerHistogram), ImageRenderType.Texture);
            // Tagged None so that the porosity stage, built to read ImageRenderType.None, finds
            // the smart overlay. Without porosity this stage is last and writes the output
            // directly.
            renderManager.AddRenderStyle(new SmartRenderStyle(renderManager, textureLayerRenderer), ImageRenderType.None);
            var porosityLayer = FindPorosityLayerIfPresent(layersToShow);
            // Skipped in texture-histogram mode. When added it is last, so it draws the smart
            // result plus the porosity colour into the final bitmap.
            if(porosityLayer != null && !bseRangeRenderOptions.IsTextureHistogramMode)
            {
                renderManager.AddRenderStyle(
                    new FlatPorosityRenderStyle(renderManager, layersToShow, ImageRenderType.None, porosityLayer.Colour),
                    ImageRenderType.Phase);
            }
        }

        /// <summary>
        /// Texture chain: TextureRenderStyle reads the input texture tile, since no buffer is
        /// tagged yet. The optional porosity overlay follows, then the optional range stage.
        /// Example: with a porosity layer and filtering off there are two stages, and the porosity
        /// stage reads the Texture buffer and writes the output.
        /// </summary>
        private void SetupTextureRender(RenderManager renderManager, IHeatMap heatMap, ImageStretching textureLayerStretching, ThresholdedHistogram textureLayerHistogram,
            TextureLayerRenderer textureLayerRenderer, RangeFilterShader rangeFilterShader,
            IBseReporting resultReporting, BseRangeRenderOptions bseRangeRenderOptions,
            IReadOnlyList<LayerToShow> layersToShow)
        {
            renderManager.AddRenderStyle(new TextureRenderStyle(renderManager, textureLayerRenderer, resultReporting,
                heatMap, textureLayerStretching, textureLayerHistogram), ImageRenderType.Texture);
            var porosityLayer = FindPorosityLayerIfPresent(layersToShow);
            if(porosityLayer != null && !bseRangeRenderOptions.IsTextureHistogramMode)
            {
                renderManager.AddRenderStyle(
                    new FlatPorosityRenderStyle(renderManager, layersToShow, ImageRenderType.Texture, porosityLayer.Colour),
                    ImageRenderType.Texture);
            }
            // When present, the range stage is last, so its queued type None is never used.
            if(bseRangeRenderOptions.FilterEnabled)
            {
                renderManager.AddRenderStyle(
                    new BseRangeRenderStyle(renderManager, ImageRenderType.Texture,
                        bseRangeRenderOptions.TextureFilterEnabled ? bseRangeRenderOptions : RemoveRangesForTransparentColours(bseRangeRenderOptions), rangeFilterShader), ImageRenderType.None);
            }
        }

        /// <summary>
        /// Composition chain: layer composition tagged Phase, then an optional range stage built
        /// for Phase, then an optional porosity overlay drawn over the newest Phase image.
        /// </summary>
        private void SetupCompositionRender(
            RenderManager renderManager,
            RangeFilterShader rangeFilterShader,
            IReadOnlyList<LayerToShow> layersToShow,
            IMultiChannelCorrelatorEx multiChannelCorrelatorEx,
            BseRangeRenderOptions bseRangeRenderOptions)
        {
            renderManager.AddRenderStyle(new CompositionRenderStyle(renderManager, layersToShow, multiChannelCorrelatorEx), ImageRenderType.Phase);
            if (bseRangeRenderOptions.FilterEnabled)
            {
                renderManager.AddRenderStyle(new BseRangeRenderStyle(renderManager, ImageRenderType.Phase, bseRangeRenderOptions, rangeFilterShader), ImageRenderType.Phase);
            }

            var porosityLayer = FindPorosityLayerIfPresent(layersToShow);
            if(porosityLayer != null && !bseRangeRenderOptions.IsTextureHistogramMode)
            {
                renderManager.AddRenderStyle(
                    new FlatPorosityRenderStyle(renderManager, layersToShow, ImageRenderType.Phase, porosityLayer.Colour),
                    ImageRenderType.Phase);
            }
        }

        /// <summary>
        /// Returns null when no layer is flagged. The first flagged layer supplies the overlay
        /// colour, the same layer FlatPorosityRenderStyle takes its mask from.
        /// </summary>
        private static LayerToShow FindPorosityLayerIfPresent(IReadOnlyList<LayerToShow> layersToShow)
        {
            return layersToShow.FirstOrDefault(l => l.IsPorosity);
        }

        private void SetupRenderingQueue(
            RenderManager renderManager,
            IPyramidInfo texturePyramidInfo,
            IHeatMap heatMap,
            ImageStretching textureLayerStretching,
            ThresholdedHistogram textureLayerHistogram,
            TextureLayerRenderer textureLayerRenderer,
            RangeFilterShader rangeFilterShader,
            IBseReporting resultReporting,
            IReadOnlyList<LayerToShow> layersToShow,
            IMultiChannelCorrelatorEx multiChannelCorrelatorEx, BseRangeRenderOptions bseRangeRenderOptions)
        {
            // Each case queues a complete chain and returns. RenderType.None queues nothing.
            switch (GetRenderType(texturePyramidInfo, layersToShow, bseRangeRenderOptions))
            {
                case RenderType.Composition:
                    SetupCompositionRender(
                        renderManager,
                        rangeFilterShader,
                        layersToShow,
                        multiChannelCorrelatorEx,
                        bseRangeRenderOptions);
                    return;
                case RenderType.Texture:
                    SetupTextureRender(
                        renderManager,
                        heatMap,
                        textureLayerStretching,
                        textureLayerHistogram,
                        textureLayerRenderer,
                        rangeFilterShader,
                        resultReporting,
                        bseRangeRenderOptions,
                        layersToShow);
                    return;
                case RenderType.SmartRender:
                    SetupSmartRender(
                        renderManager,
                        heatMap,
                        textureLayerStretching,
                        textureLayerHistogram,
                        textureLayerRenderer,
                        rangeFilterShader,
                        resultReporting,
                        layersToShow,
                        multiChannelCorrelatorEx,
                        bseRangeRenderOptions);
                    return;
                case RenderType.RangesOnly:
                    // Range-only chain: a single stage on the texture input, written straight into
                    // the output.
                    renderManager.AddRenderStyle(new BseRangeRenderStyle(renderManager, ImageRenderType.Texture,
                            bseRangeRenderOptions.TextureFilterEnabled ? 
                                bseRangeRenderOptions : 
                                RemoveRangesForTransparentColours(bseRangeRenderOptions),
                            rangeFilterShader), ImageRenderType.None);
                    return;
            }
        }

        /// <summary>
        /// Concatenates the requirements of each style kind in a fixed order: texture, range,
        /// composition, smart.
        /// </summary>
        private static IEnumerable<Tuple<string, ImageRenderType>> GetFilesForRendering(
            IPyramidInfo texturePyramidInfo,
            IReadOnlyList<LayerToShow> layersToShow,
            BseRangeRenderOptions bseRangeRenderOptions,
            int level,
            int column,
            int row)
        {
            return TextureRenderStyle.GetRequiredFiles(
                            texturePyramidInfo,
                            level,
                            column,
                            row)
                        .Concat(BseRangeRenderStyle.GetRequiredFiles(
                            bseRangeRenderOptions,
                            level, column, row)
                        )
                        .Concat(CompositionRenderStyle.GetRequiredFiles(
                            layersToShow,
                            level,
                            column,
                            row)
                        )
                        .Concat(
                            SmartRenderStyle.GetRequiredFiles(level, column, row)
                        );
        }

        /// <summary>
        /// Checks run in priority order. Example: a pyramid with no shown layers gives Texture.
        /// With no pyramid and no layers, filtering plus texture-histogram mode gives RangesOnly,
        /// while filtering without that mode gives None.
        /// </summary>
        public static RenderType GetRenderType(IPyramidInfo texturePyramidInfo, IReadOnlyList<LayerToShow> layersToShow, BseRangeRenderOptions bseRangeRenderOptions)
        {
            if(texturePyramidInfo != null && layersToShow.Any())
                return RenderType.SmartRender;
            if(texturePyramidInfo != null)
                return RenderType.Texture;
            if(layersToShow.Any())
                return RenderType.Composition;
            if(bseRangeRenderOptions.FilterEnabled && bseRangeRenderOptions.IsTextureHistogramMode)
                return RenderType.RangesOnly;
            return RenderType.None;
        }
    }
}
