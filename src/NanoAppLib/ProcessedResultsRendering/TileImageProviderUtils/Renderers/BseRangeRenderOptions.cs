/*
 * Holds the BSE threshold preview settings that NanoTileRenderer.ConfigureRenderFilter builds: two
 * ranges, their colours, the BSE pyramid and enable flags.
 */
using System;
using System.Drawing;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class BseRangeRenderOptions
    {
        public Tuple<int, int> FilterRange1 { get; set; }
        public Tuple<int, int> FilterRange2 { get; set; }
        public Color RangeColor1 { get; set; }
        public Color RangeColor2 { get; set; }

        public IPyramidInfo FilterPyramidInfo { get; set; }

        public bool FilterEnabled { get; set; }
        public bool TextureFilterEnabled { get; set; }

        /// <summary>
        /// True once either range colour is non-transparent.
        /// </summary>
        public bool IsTextureHistogramMode => RangeColor1.A > 0 || RangeColor2.A > 0;
    }
}
