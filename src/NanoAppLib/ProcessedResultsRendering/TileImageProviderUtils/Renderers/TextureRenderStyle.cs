/*
 * Render stage that colours the newest Texture image with a heat map through TextureLayerRenderer,
 * and reports the one texture tile file it needs. When a histogram is supplied, the constructor
 * first builds a stretching map for the chosen ImageStretching mode. It then folds that map into
 * the given heat map's luminance, so the map used at render time already includes the contrast
 * stretch.
 */
using System;
using System.Collections.Generic;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel;
using Rendario.Applications.NanoMineral.BasicTypes.Report;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class TextureRenderStyle : BaseRenderStyle
    {
        private readonly TextureLayerRenderer _textureLayerRenderer;
        private readonly IHeatMap _heatMap;
        private readonly IBseReporting _resultReporting;

        public TextureRenderStyle(RenderManager renderManager, TextureLayerRenderer textureLayerRenderer, IBseReporting resultReporting, IHeatMap heatMap, ImageStretching textureLayerStretching, ThresholdedHistogram textureLayerHistogram)
            : base(renderManager)
        {
            _textureLayerRenderer = textureLayerRenderer;
            _heatMap = heatMap;
            _resultReporting = resultReporting;
            // Without a histogram, the heat map is used exactly as passed in and the stretching
            // mode is ignored.
            if(textureLayerHistogram != null)
            {
                IHeatMap stretchingHeatMap;
                switch(textureLayerStretching)
                {
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.HistogramEqualisation:
                        stretchingHeatMap = HeatMapFactory.CreatEqualisedFromHistogram(textureLayerHistogram);
                        break;
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.Normalised:
                        stretchingHeatMap = HeatMapFactory.CreateNormalisedFromHistogram(textureLayerHistogram);
                        break;
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.NormalisedEquilised:
                        stretchingHeatMap = HeatMapFactory.CreateNormalisedEqualisedHistogram(textureLayerHistogram);
                        break;
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.AbsoluteNormalised:
                        stretchingHeatMap = HeatMapFactory.CreateAsMeasuredNormalisedHistogram(textureLayerHistogram);
                        break;
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.AbsoluteEqualised:
                        stretchingHeatMap = HeatMapFactory.CreateAsMeasuredEqualisedHistogram(textureLayerHistogram);
                        break;
                    case RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.ImageStretching.AbsoluteNormalisedEqualised:
                        stretchingHeatMap = HeatMapFactory.CreateAsMeasuredNormalisedEqualisedHistogram(textureLayerHistogram);
                        break;
                    // Any stretching value not listed above falls back to the plain grayscale map.
                    default:
                        stretchingHeatMap = HeatMapFactory.GrayscaleHeatMap;
                        break;
                }
                // The combined map replaces the one stored above.
                _heatMap = HeatMapFactory.ApplyHeatMapToHeatMapLuminance(stretchingHeatMap, heatMap);
            }
        }

        public override void Render(System.Drawing.Bitmap output)
        {
            // In the texture chain this is the input tile, since no buffer is tagged Texture yet.
            // In the smart chain with filtering it is the range stage's Texture buffer.
            var image = _renderManager.GetRenderInputImage(ImageRenderType.Texture, RenderManager.ResourceType.Generated);

            _textureLayerRenderer.RenderTextureLayer(
                            image,
                            _heatMap,
                            withMineralLayers: false,
                            outputImage: output);
        }

        public static IEnumerable<Tuple<string, ImageRenderType>> GetRequiredFiles(
            IPyramidInfo texturePyramidInfo,
            int level,
            int column,
            int row)
        {
            var requiredFiles = new List<Tuple<string, ImageRenderType>>();
            // Without a pyramid nothing is required. Otherwise the tile at the given level, column
            // and row is listed as a Texture input.
            if (texturePyramidInfo != null)
            {
                requiredFiles.Add(new Tuple<string, ImageRenderType>(texturePyramidInfo.PathToTile(level, column, row),
                    ImageRenderType.Texture));
            }
            return requiredFiles;
        }
    }
}
