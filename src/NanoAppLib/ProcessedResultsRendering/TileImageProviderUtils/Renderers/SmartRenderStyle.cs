/*
 * Render stage that combines the newest Phase and Texture images into one overlay through
 * TextureLayerRenderer. It declares no tile files of its own.
 */
using System;
using System.Collections.Generic;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class SmartRenderStyle : BaseRenderStyle
    {
        private readonly TextureLayerRenderer _textureLayerRenderer;

        public SmartRenderStyle(RenderManager renderManager, TextureLayerRenderer textureLayerRenderer)
            : base(renderManager)
        {
            _textureLayerRenderer = textureLayerRenderer;
        }

        public override void Render(System.Drawing.Bitmap output)
        {
            // For each type, a stage buffer is preferred and an input image is used otherwise. The
            // value is null when neither exists.
            var renderInputImage = _renderManager.GetRenderInputImage(ImageRenderType.Phase, RenderManager.ResourceType.Generated);
            var textureImage = _renderManager.GetRenderInputImage(ImageRenderType.Texture, RenderManager.ResourceType.Generated);
            _textureLayerRenderer.RenderSmartOverlay(textureImage, renderInputImage, output);
        }

        /// <summary>
        /// Always empty, whatever level, column or row is given.
        /// </summary>
        public static IEnumerable<Tuple<string, ImageRenderType>> GetRequiredFiles(int level, int column, int row)
        {
            return new List<Tuple<string, ImageRenderType>>();
        }
    }
}
