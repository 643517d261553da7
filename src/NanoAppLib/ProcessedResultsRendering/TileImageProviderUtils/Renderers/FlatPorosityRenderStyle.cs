/*
 * Copies a stage's input image into the output, then paints a flat colour wherever the porosity
 * layer's phase mask is non-black. The mask comes from the manager's original Phase inputs, paired
 * by position with the shown layers. The base picture comes from whichever image type the stage
 * was built with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.Utils;
using NanoMineralModel;
using Nano.Utils.Common.Collections;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public sealed class FlatPorosityRenderStyle : BaseRenderStyle
    {
        private readonly ImageRenderType _imageRenderType;

        private readonly IReadOnlyList<LayerToShow> _layersToShow;
        private readonly Color _porosityRenderColour;

        public FlatPorosityRenderStyle(RenderManager renderManager, IReadOnlyList<LayerToShow> layersToShow, ImageRenderType imageRenderType, Color porosityRenderColour)
            : base(renderManager)
        {
            _imageRenderType = imageRenderType;
            _layersToShow = layersToShow;
            _porosityRenderColour = porosityRenderColour;
        }

        public override void Render(Bitmap output)
        {
            // Both bitmaps are fresh copies: the newest image of the configured type (an earlier
            // stage's buffer, or else an input) and the porosity mask. Both are disposed when
            // Render ends.
            using (var renderInputImage = new Bitmap(_renderManager.GetRenderInputImage(_imageRenderType)))
            using (var phaseOutAsPorosity = GetPorosityMask())
            {
                renderInputImage.DrawInto(output);
                using (var lockedPorosityMask = LockedBitmap.CreateReadonly(phaseOutAsPorosity))
                using (var lockedOutput = LockedBitmap.CreateWriteOnly(output))
                {
                    lockedOutput.DrawNonBlackPixels(lockedPorosityMask, _porosityRenderColour);
                }
            }
        }

        private Bitmap GetPorosityMask()
        {
            // ResourceType.Input reads only images added through AddInput, never stage buffers, so
            // the mask stays the raw phase image even after earlier stages have tagged buffers
            // Phase.
            var phaseImageInput = _renderManager.GetRenderInputImages(ImageRenderType.Phase, RenderManager.ResourceType.Input);
            var layerPhasePair = _layersToShow.EquiZip(phaseImageInput, (l, image) => new Tuple<LayerToShow, Bitmap>(l, image)).ToList();
            var porosityLayer = layerPhasePair.FirstOrDefault(tuple => tuple.Item1.IsPorosity);
            // Throws when no shown layer is flagged as porosity. RenderStyleFactory adds this
            // stage only after finding such a layer.
            if (porosityLayer == null)
                throw new InvalidOperationException("You have created a rendering chain with the porosity " +
                                                    "flat style but the rendering layers do not appear to have porosity");

            // Returns a copy, so disposing the mask in Render leaves the manager's input bitmap
            // intact.
            return new Bitmap(porosityLayer.Item2);
        }
    }
}
