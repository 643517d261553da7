/*
 * Describes a tiled image pyramid: its level count, its tile and overall pixel sizes, and each
 * tile's file path.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IPyramidInfo
    {
        string PathToTile(int level, int column, int row);
        Size TileSize { get; }
        Size OverallSize { get; }
        int Levels { get; }
    }
}
