/*
 * Writes a 1500x700 grey-scale element pyramid through an update queue, then reads its tile files
 * back both directly and through raw access. It checks three things: a masked region written
 * across the boundary between the first two tile columns, a later value for one pixel replacing an
 * earlier one after a separate flush, and the black padding beyond the image edge. It also checks
 * that each lower level holds the 2x2 means of the level above.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Utils;
using Xunit;

namespace NanoAppLib.Tests
{
    public class PyramidStorageTests
    {
        private static readonly Size Size = new Size(1500, 700);

        /// <summary>
        /// Reads one stored pixel from its tile file: x=1024, y=1 picks tile c_1, row 0, at index
        /// 1*1024+0 in that tile's row-major 1024x1024 data.
        /// </summary>
        private static int Pixel(IPyramidInfo info, int level, int x, int y) =>
            TileFile.Read(info.PathToTile(level, x / 1024, y / 1024))[y % 1024 * 1024 + x % 1024];

        private static int Grey(int value) => Color.FromArgb(255, value, value, value).ToArgb();

        [Fact]
        public void GreyQueue_MaskedRegionsAndLevelMeans_RawAccess()
        {
            using (var temp = new TempFolder())
            {
                var paths = new PyramidDataPaths(temp.Path);
                var pyramid = new GrayScalePyramid(paths.PathToElementPyramid(26), Size, new PyramidImageCache());
                var queue = UpdateQueue<double>.Create(pyramid);
                var mask = new byte[2, 4, 1];
                // The mask is indexed [row, column, 0] over the 4x2 rectangle, so row 0 marks
                // x=1023 and 1024 and row 1 marks x=1024. That is three pixels, the count later
                // found in the 255 bin.
                mask[0, 1, 0] = mask[0, 2, 0] = mask[1, 2, 0] = 1;
                var region = new ImageRegion(new Rectangle(1022, 0, 4, 2), new[] { new RegionSegment(new Rectangle(1022, 0, 4, 2), mask) });
                queue.Add(region, 1.0);
                queue.Add(new ImageRegion(new Point(1499, 699)), 0.25);
                queue.Flush();
                queue.Add(new ImageRegion(new Point(1499, 699)), 0.5);
                queue.Flush();

                var folder = Path.Combine(temp.Path, "Element 26");
                IPyramidInfo info = new PyramidInfo(folder, Pyramid<byte>.GetPyramidParameters(folder));
                Assert.Equal(new object[] { Size, new Size(1024, 1024), 12, Path.Combine(folder, "l_11", "c_1", "tile_0.tif") },
                    new object[] { info.OverallSize, info.TileSize, info.Levels, info.PathToTile(11, 1, 0) });
                Assert.Equal(12, Directory.GetDirectories(folder).Length);
                Assert.Equal(new[] { 0, 255, 255, 0 }.Select(Grey), new[] { 1022, 1023, 1024, 1025 }.Select(x => Pixel(pyramid, 11, x, 0)));
                // the later value, black padding, then 2x2 means (the last: of the one pixel of its block that exists)
                Assert.Equal(new[] { 128, 0, 64, 128, 32, 8, 8 }.Select(Grey), new[] { Pixel(pyramid, 11, 1499, 699), Pixel(pyramid, 11, 1500, 699),
                    Pixel(pyramid, 10, 511, 0), Pixel(pyramid, 10, 512, 0), Pixel(pyramid, 10, 749, 349), Pixel(pyramid, 9, 374, 174), Pixel(pyramid, 8, 187, 87) });

                var raw = new RawPyramidAccessFactory().Create(pyramid);
                Assert.Equal(new byte[] { 255, 128, 0 }, new[] { new Point(1024, 1), new Point(1499, 699), new Point(5, 5) }.Select(raw.GetValueAtPoint));
                var histogram = raw.GetHistogram(region);
                Assert.Equal(new long[] { 0, 3 }, new[] { histogram.Counts[0], histogram.Counts[255] });
                var data = raw.GetDataByTiles().ToList();
                // Only the 1500x700 image pixels are returned, not the tile padding, and the three
                // masked 255s plus the single 128 make up the whole sum.
                Assert.Equal(new[] { 1500 * 700, 3 * 255 + 128 }, new[] { data.Count, (int)data.Sum() });
            }
        }
    }
}
