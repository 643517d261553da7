/*
 * Describes a pyramid to IPyramidInfo readers from its root folder and PyramidParameters. Tile
 * paths are made by filling in the parameters' file path template, and the level count is derived
 * from the image size.
 */
using System;
using System.Drawing;
using System.IO;
using PyramidRenderer.ImagePyramid;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    public class PyramidInfo : IPyramidInfo
    {
        private readonly string _path;
        private readonly PyramidParameters _parameters;

        public PyramidInfo(string path, PyramidParameters parameters)
        {
            _path = path;
            _parameters = parameters;
        }

        // Level 0 is a single pixel, the last level is full resolution, each level halves the next.
        public static int LevelCount(Size imageSize)
        {
            var levels = 1;
            // Halves the larger side, rounding up, until it reaches 1, adding one level per step.
            // For 1000x600 the side runs 1000, 500, 250, 125, 63, 32, 16, 8, 4, 2, 1, which gives
            // 11 levels; a 1x1 or empty size gives 1.
            for (var extent = Math.Max(imageSize.Width, imageSize.Height); extent > 1; extent = (extent + 1) / 2)
            {
                levels++;
            }
            return levels;
        }

        /// <summary>
        /// Level 3, column 2, row 5 gives l_3\c_2\tile_5.tif under the root; the final Replace
        /// turns every backslash in the whole path into the platform separator.
        /// </summary>
        string IPyramidInfo.PathToTile(int level, int column, int row)
        {
            var relative = _parameters.FilePathTemplate
                .Replace("{l}", level.ToString())
                .Replace("{c}", column.ToString())
                .Replace("{r}", row.ToString());
            return Path.Combine(_path, relative).Replace('\\', Path.DirectorySeparatorChar);
        }

        Size IPyramidInfo.TileSize => _parameters.TileSize;
        Size IPyramidInfo.OverallSize => _parameters.ImageSize;
        int IPyramidInfo.Levels => LevelCount(_parameters.ImageSize);
    }
}
