/*
 * Add converts each value to an ARGB int straight away and queues it with its region. Flush groups
 * the queued segments by full-resolution tile and paints them. It then rebuilds the parent of each
 * touched tile, level by level up to level 0, and clears the shared cache. Level Levels-1 is full
 * resolution and level 0 is the coarsest. An Add made during a Flush waits for it, because both
 * lock the same list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using NanoAppLib.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.Utils;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    // Collects values for image regions of one pyramid (double for a grey pyramid, Color for the colour pyramid).
    // Flush writes them into the full-resolution tiles (only the pixels inside the regions' segments; a later value wins)
    // and rebuilds the coarser levels above the touched tiles, each pixel the mean of its 2x2 block.
    public class UpdateQueue<T> : IUpdateQueue
    {
        private readonly IPyramidInfo _pyramid;
        private readonly PyramidImageCache _cache;
        private readonly Func<T, int> _toArgb;
        /// <summary>
        /// Holds pending region and ARGB pairs in add order; Add and Flush both lock on this list.
        /// </summary>
        private readonly List<Tuple<IImageRegion, int>> _updates = new List<Tuple<IImageRegion, int>>();

        /// <summary>
        /// T must be double here: the cast through object unboxes, so any other T throws
        /// InvalidCastException on the first Add.
        /// </summary>
        public UpdateQueue(IGrayScalePyramid pyramid)
            : this(pyramid, pyramid.Cache, value => Grey((double)(object)value))
        {
        }

        public UpdateQueue(IColourPyramid pyramid)
            : this(pyramid, pyramid.Cache, value => ((Color)(object)value).ToArgb())
        {
        }

        private UpdateQueue(IPyramidInfo pyramid, PyramidImageCache cache, Func<T, int> toArgb)
        {
            _pyramid = pyramid;
            _cache = cache;
            _toArgb = toArgb;
        }

        public static UpdateQueue<T> Create(IGrayScalePyramid pyramid) => new UpdateQueue<T>(pyramid);

        private static int Grey(double value)
        {
            // Clamps to 0..1, scales to 0..255 and rounds half to even: 0.5 gives 127.5 and so
            // 128, 1.3 gives 255, and -0.2 gives 0; the grey is always opaque.
            var grey = (int)Math.Round(255 * Math.Min(1, Math.Max(0, value)));
            return Color.FromArgb(255, grey, grey, grey).ToArgb();
        }

        public void Add(IImageRegion region, T value)
        {
            lock (_updates)
            {
                _updates.Add(Tuple.Create(region, _toArgb(value)));
            }
        }

        public void Flush()
        {
            lock (_updates)
            {
                var tileSize = _pyramid.TileSize;
                var sizes = new Size[_pyramid.Levels];
                // Each coarser size is the finer one halved, rounding up: 1001x600 gives 501x300,
                // then 251x150.
                sizes[sizes.Length - 1] = _pyramid.OverallSize;
                for (var level = sizes.Length - 2; level >= 0; level--)
                {
                    sizes[level] = new Size((sizes[level + 1].Width + 1) / 2, (sizes[level + 1].Height + 1) / 2);
                }

                // the segments to write into each full-resolution tile, in the order they were added
                var image = new Rectangle(Point.Empty, _pyramid.OverallSize);
                var tiles = new Dictionary<Point, List<Tuple<RegionSegment, int>>>();
                foreach (var update in _updates)
                {
                    foreach (var segment in update.Item1.Segments)
                    {
                        // A segment outside the image clips to an empty area, which the Width and
                        // Height checks skip.
                        var area = Rectangle.Intersect(segment.Region, image);
                        // Covers every tile column the clipped area touches: with 256-pixel tiles,
                        // x from 250 to 260 (Right 261) gives columns 0 and 1.
                        for (var column = area.Left / tileSize.Width; area.Width > 0 && column <= (area.Right - 1) / tileSize.Width; column++)
                        {
                            for (var row = area.Top / tileSize.Height; area.Height > 0 && row <= (area.Bottom - 1) / tileSize.Height; row++)
                            {
                                var tile = new Point(column, row);
                                if (!tiles.TryGetValue(tile, out var segments))
                                {
                                    tiles[tile] = segments = new List<Tuple<RegionSegment, int>>();
                                }
                                // A segment spanning several tiles is listed under each one, and
                                // each list keeps add order, so a later value overwrites an
                                // earlier one pixel by pixel.
                                segments.Add(Tuple.Create(segment, update.Item2));
                            }
                        }
                    }
                }
                _updates.Clear();

                var fullResolution = sizes.Length - 1;
                foreach (var tile in tiles)
                {
                    var path = _pyramid.PathToTile(fullResolution, tile.Key.X, tile.Key.Y);
                    var pixels = TileFile.Read(path) ?? TileFile.CreateBlack(tileSize);
                    var tileArea = new Rectangle(tile.Key.X * tileSize.Width, tile.Key.Y * tileSize.Height, tileSize.Width, tileSize.Height);
                    foreach (var update in tile.Value)
                    {
                        var area = Rectangle.Intersect(Rectangle.Intersect(update.Item1.Region, tileArea), image);
                        for (var y = area.Top; y < area.Bottom; y++)
                        {
                            for (var x = area.Left; x < area.Right; x++)
                            {
                                if (update.Item1.Contains(x, y))
                                {
                                    // Row-major index within the tile: with 256-pixel tiles, pixel
                                    // (300, 10) in tile (1, 0) goes to 10 * 256 + 44 = 2604.
                                    pixels[(y - tileArea.Top) * tileSize.Width + x - tileArea.Left] = update.Item2;
                                }
                            }
                        }
                    }
                    WriteTile(path, pixels, tileSize);
                }

                var touched = tiles.Keys.ToList();
                // Levels go from finest to coarsest, so each rebuild reads children that are
                // already rewritten. A parent is (x / 2, y / 2), and Distinct makes tiles (2, 3)
                // and (3, 3) rebuild parent (1, 1) once.
                for (var level = fullResolution - 1; level >= 0; level--)
                {
                    touched = touched.Select(tile => new Point(tile.X / 2, tile.Y / 2)).Distinct().ToList();
                    foreach (var tile in touched)
                    {
                        RebuildTile(level, tile, sizes[level], sizes[level + 1]);
                    }
                }
                _cache.Clear();
            }
        }

        /// <summary>
        /// Averages up to four children at level + 1, child (2X + i, 2Y + j); a missing child reads
        /// as black.
        /// </summary>
        private void RebuildTile(int level, Point tile, Size size, Size finerSize)
        {
            var tileSize = _pyramid.TileSize;
            var finer = new int[2, 2][];
            for (var i = 0; i < 2; i++)
            {
                for (var j = 0; j < 2; j++)
                {
                    finer[i, j] = TileFile.Read(_pyramid.PathToTile(level + 1, 2 * tile.X + i, 2 * tile.Y + j));
                }
            }

            var pixels = TileFile.CreateBlack(tileSize);
            // Only pixels inside this level's image are computed and the rest of the tile stays
            // black: a 501-wide level with 256-pixel tiles fills 245 columns of tile 1.
            var height = Math.Min(tileSize.Height, size.Height - tile.Y * tileSize.Height);
            var width = Math.Min(tileSize.Width, size.Width - tile.X * tileSize.Width);
            for (var y = 0; y < height; y++)
            {
                var top = 2 * (tile.Y * tileSize.Height + y);
                for (var x = 0; x < width; x++)
                {
                    var left = 2 * (tile.X * tileSize.Width + x);
                    int a = 0, r = 0, g = 0, b = 0, count = 0;
                    // The 2x2 block is cut at the finer level's edge, so an odd-sized level
                    // averages 1 or 2 pixels there.
                    for (var fy = top; fy < Math.Min(top + 2, finerSize.Height); fy++)
                    {
                        for (var fx = left; fx < Math.Min(left + 2, finerSize.Width); fx++)
                        {
                            // Picks the child that holds the finer pixel: for tile.X 1, 256-pixel
                            // tiles and x 200, left is 912, 912 / 256 = 3, and 3 - 2 gives child
                            // column 1.
                            var finerTile = finer[fx / tileSize.Width - 2 * tile.X, fy / tileSize.Height - 2 * tile.Y];
                            var argb = finerTile?[fy % tileSize.Height * tileSize.Width + fx % tileSize.Width] ?? TileFile.Black;
                            a += (argb >> 24) & 255;
                            r += (argb >> 16) & 255;
                            g += (argb >> 8) & 255;
                            b += argb & 255;
                            count++;
                        }
                    }
                    // Rounded mean per channel: values 10, 11, 11 and 11 sum to 43, and (43 + 2) /
                    // 4 gives 11.
                    pixels[y * tileSize.Width + x] = Color.FromArgb((a + count / 2) / count, (r + count / 2) / count, (g + count / 2) / count, (b + count / 2) / count).ToArgb();
                }
            }
            WriteTile(_pyramid.PathToTile(level, tile.X, tile.Y), pixels, tileSize);
        }

        // a rewritten tile's all-black analysis no longer holds
        private static void WriteTile(string path, int[] pixels, Size tileSize)
        {
            TileFile.Write(path, pixels, tileSize);
            File.Delete(new TileContent(path).AnalysedFileName);
        }
    }
}
