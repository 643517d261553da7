/*
 * Blends a tile's composition layers into one colour image. GetRequiredFiles lists one Phase tile
 * per layer in layer order. Render pairs the loaded Phase images with the layers in that same
 * order and drops porosity layers. It then hands each remaining 8-bit grayscale tile, with its
 * colour, to the multi-channel correlator; with nothing left, the output is filled black.
 */
using Rendario.Applications.NanoMineral.ProcessingTypes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NanoMineralModel;
using Nano.Utils.Common.Collections;
using PyramidRenderer.Various;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class CompositionRenderStyle : BaseRenderStyle
    {
        private readonly IReadOnlyList<LayerToShow> _layersToShow;
        private readonly IMultiChannelCorrelatorEx _multiChannelCorrelatorEx;

        public CompositionRenderStyle(RenderManager renderManager, IReadOnlyList<LayerToShow> layersToShow, IMultiChannelCorrelatorEx multiChannelCorrelatorEx) : base(renderManager)
        {
            _layersToShow = layersToShow;
            _multiChannelCorrelatorEx = multiChannelCorrelatorEx;
        }

        public override void Render(Bitmap output)
        {
            const int GrayscalePixelDepth = 8;

            var input = _renderManager.GetRenderInputImages(ImageRenderType.Phase, RenderManager.ResourceType.Input);
            // Porosity tiles are still listed and loaded, so pairing happens before they are
            // dropped; filtering first would shift images onto the wrong layers.
            var imagesToBlend = _layersToShow.EquiZip(input, (layer, img) => new
            {
                layer,
                img
            }).Where(pair => !pair.layer.IsPorosity).Select(pair => new ImageToBlend(pair.img, GrayscalePixelDepth,
                    ChannelParametersForGrayscaleLayer(pair.layer.Colour)
                ))
                .ToList();
            if(imagesToBlend.Count == 0)
            {
                using (Graphics g = Graphics.FromImage(output))
                {
                    g.Clear(Color.Black);
                }
            }
            else
            {
                _multiChannelCorrelatorEx.Run(imagesToBlend, output);
            }
        }

        /// <summary>
        /// Each layer is visible and added to the others in its own colour, with zero-valued pixels
        /// treated as transparent.
        /// </summary>
        private static ChannelParameters ChannelParametersForGrayscaleLayer(Color colour)
        {
            return new ChannelParameters()
            {
                IsVisible = true,
                IsAdditive = true,
                Color = PyramidRenderer.Utilities.ConvertColor(colour),
                ZeroIsTransparent = true
            };
        }

        /// <summary>
        /// Every layer must have a non-null PyramidInfo, and the list order matches layersToShow,
        /// which Render relies on for pairing.
        /// </summary>
        public static IEnumerable<Tuple<string, ImageRenderType>> GetRequiredFiles(IReadOnlyList<LayerToShow> layersToShow, int level, int column, int row)
        {
            var files = new List<Tuple<string, ImageRenderType>>();
            files.AddRange(
                layersToShow.Select(l => new Tuple<string, ImageRenderType>(
                    l.PyramidInfo.PathToTile(level, column, row), ImageRenderType.Phase
                ))
            );
            return files;
        }
    }
}
