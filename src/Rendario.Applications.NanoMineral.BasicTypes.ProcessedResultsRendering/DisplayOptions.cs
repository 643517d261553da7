/*
 * Base for display options, each carrying texture layer settings: the layer, its heat map, its
 * stretch mode and the thresholded histogram that the stretch reads. Only the heat map can be
 * replaced after construction; the layer, stretch mode and histogram stay fixed.
 */
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;

namespace Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering
{
    public abstract class DisplayOptions
    {
        protected DisplayOptions(TextureDisplayOptions textureDisplayOptions)
        {
            TextureDisplayOptions = textureDisplayOptions;
        }

        public TextureDisplayOptions TextureDisplayOptions { get; }
    }

    public class TextureDisplayOptions
    {
        public TextureDisplayOptions(TextureLayer textureLayer, IHeatMap textureLayerHeatMap, ImageStretching textureLayerStretching, ThresholdedHistogram textureLayerHistogram)
        {
            TextureLayer = textureLayer;
            TextureLayerHeatMap = textureLayerHeatMap;
            TextureLayerStretching = textureLayerStretching;
            TextureLayerHistogram = textureLayerHistogram;
        }

        public TextureLayer TextureLayer { get; }
        public IHeatMap TextureLayerHeatMap { get; set; }
        public ImageStretching TextureLayerStretching { get; }
        public ThresholdedHistogram TextureLayerHistogram { get; }
    }
}
