/*
 * Reads pixel bytes from level Levels - 1 of a tile pyramid, one tile file at a time. Every read
 * goes through Tile, which caches only the most recent tile and re-reads the file, under a lock,
 * whenever a different tile is requested. GetDataByTiles walks tile by tile and reuses the cache;
 * GetHistogram scans each segment row by row, so it reloads tiles whenever a row crosses a tile
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Utils;

namespace NanoMineralModel.Classification.Pyramids.RawAccess
{
    public class RawPyramidAccess : IRawPyramidAccess
    {
        private readonly IPyramidInfo _pyramid;
        private readonly object _lock = new object();
        private Point _lastTile;
        private int[] _lastPixels;

        public RawPyramidAccess(IPyramidInfo pyramid)
        {
            _pyramid = pyramid;
        }

        public IEnumerable<float> GetDataByTiles()
        {
            var size = _pyramid.OverallSize;
            var tileSize = _pyramid.TileSize;
            // Tiles go column by column, and pixels go row by row inside each tile; for a width of
            // 100 with tiles 64 wide, column 1 yields only 36 pixels per row.
            for (var column = 0; column * tileSize.Width < size.Width; column++)
            {
                for (var row = 0; row * tileSize.Height < size.Height; row++)
                {
                    var pixels = Tile(new Point(column, row));
                    for (var y = 0; y < Math.Min(tileSize.Height, size.Height - row * tileSize.Height); y++)
                    {
                        for (var x = 0; x < Math.Min(tileSize.Width, size.Width - column * tileSize.Width); x++)
                        {
                            // The index uses the full tile width, since every stored tile row is
                            // full width even when the edge tile is trimmed.
                            yield return Value(pixels, y * tileSize.Width + x);
                        }
                    }
                }
            }
        }

        public Histogram8Bit GetHistogram(IImageRegion region)
        {
            var histogram = new Histogram8Bit();
            var image = new Rectangle(Point.Empty, _pyramid.OverallSize);
            foreach (var segment in region.Segments)
            {
                // Clipping to the image drops segment parts that lie outside it; Contains then
                // skips pixels outside the segment.
                var area = Rectangle.Intersect(segment.Region, image);
                for (var y = area.Top; y < area.Bottom; y++)
                {
                    for (var x = area.Left; x < area.Right; x++)
                    {
                        if (segment.Contains(x, y))
                        {
                            histogram.Increment(GetValueAtPoint(new Point(x, y)));
                        }
                    }
                }
            }
            return histogram;
        }

        public byte GetValueAtPoint(Point coordinate)
        {
            var tileSize = _pyramid.TileSize;
            // Division picks the tile and the remainder the offset: with 64 x 48 tiles, (70, 10)
            // is tile (1, 0) at index 10 × 64 + 6 = 646.
            var pixels = Tile(new Point(coordinate.X / tileSize.Width, coordinate.Y / tileSize.Height));
            return Value(pixels, coordinate.Y % tileSize.Height * tileSize.Width + coordinate.X % tileSize.Width);
        }

        /// <summary>
        /// Takes bits 16 to 23 of the pixel, the red byte of an ARGB value; a null pixel array
        /// gives 0.
        /// </summary>
        private static byte Value(int[] pixels, int index) => pixels == null ? (byte)0 : (byte)(pixels[index] >> 16);

        private int[] Tile(Point tile)
        {
            lock (_lock)
            {
                // Check and read happen under one lock, so two threads cannot swap the cached tile
                // between them.
                if (_lastPixels == null || tile != _lastTile)
                {
                    _lastPixels = TileFile.Read(_pyramid.PathToTile(_pyramid.Levels - 1, tile.X, tile.Y));
                    _lastTile = tile;
                }
                return _lastPixels;
            }
        }

        public void Dispose()
        {
            // Drops the cached pixels; a later read loads the tile again.
            _lastPixels = null;
        }
    }
}
