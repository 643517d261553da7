/*
 * Describes a layer to draw by its colour, source pyramid and porosity flag, and a contract for
 * asking whether one tile of a layer at a given level, column and row is all black.
 */
using System.Drawing;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel
{
    public class LayerToShow
    {
        public LayerToShow(Color colour, IPyramidInfo pyramidInfo, bool isPorosity = false)
        {
            Colour = colour;
            PyramidInfo = pyramidInfo;
            IsPorosity = isPorosity;
        }

        public Color Colour { get; }
        public IPyramidInfo PyramidInfo { get; }
        public bool IsPorosity { get; }
    }

    public interface IEmptyTileManager
    {
        bool IsTileContentAllBlack(LayerToShow layer, int level, int column, int row);
    }
}
