/*
 * Tests of the tile-rendering helpers: black-tile detection with its ".cache" side files, colour
 * lookup from app settings with a fallback, and the RenderManager handing images from one render
 * style to the next. Layer builds a red layer over a folder, using a tile path template,
 * 1024-pixel tiles and a step of 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using NanoAppLib.ProcessedResultsRendering;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using PyramidRenderer.ImagePyramid;
using Xunit;

namespace NanoAppLib.Tests
{
    public class TilePipelineTests
    {
        /// <summary>
        /// The template places a tile under level, column and row folders. For example, level 10,
        /// column 0, row 0 gives l_10\c_0\tile_0.tif, as the test checks.
        /// </summary>
        private static LayerToShow Layer(string folder, int imageSize = 1024) =>
            new LayerToShow(Color.Red, new PyramidInfo(folder, new PyramidParameters
            {
                FilePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif",
                ImageSize = new Size(imageSize, imageSize),
                TileSize = new Size(1024, 1024),
                Step = 1,
            }));

        [Fact]
        public void EmptyTileManager_FindsBlackTilesAndCachesTheAnswer()
        {
            using (var temp = new TempFolder())
            {
                var layer = Layer(temp.Path);
                var tile = layer.PyramidInfo.PathToTile(10, 0, 0);
                Assert.Equal(Path.Combine(temp.Path, "l_10", "c_0", "tile_0.tif"), tile);
                TempFolder.SaveTile(tile, 1024, b => { });
                // A single pixel of value 3 is enough to make a tile not black.
                TempFolder.SaveTile(layer.PyramidInfo.PathToTile(10, 1, 0), 1024, b => b.SetPixel(1000, 7, Color.FromArgb(255, 3, 3, 3)));
                // A 16x16 tile, smaller than the layer's tile size, is reported as not black even
                // though it is all black.
                TempFolder.SaveTile(layer.PyramidInfo.PathToTile(10, 2, 0), 16, b => { });

                var manager = new EmptyTileManager();
                Assert.True(manager.IsTileContentAllBlack(layer, 10, 0, 0));
                Assert.False(manager.IsTileContentAllBlack(layer, 10, 1, 0));
                Assert.False(manager.IsTileContentAllBlack(layer, 10, 2, 0));
                // A tile that does not exist counts as black, and no cache file is written for it.
                Assert.True(manager.IsTileContentAllBlack(layer, 10, 3, 0));
                Assert.False(File.Exists(layer.PyramidInfo.PathToTile(10, 3, 0) + ".cache"));
                Assert.EndsWith("appears to be all black pixels", File.ReadAllText(tile + ".cache"));

                // a new manager reads the answer back from the cache file, not from the tile
                TempFolder.SaveTile(tile, 1024, b => b.SetPixel(0, 0, Color.White));
                Assert.True(new EmptyTileManager().IsTileContentAllBlack(layer, 10, 0, 0));
                // The first manager answers even with a null layer, from what it already holds for
                // this tile.
                Assert.True(manager.IsTileContentAllBlack(null, 10, 0, 0));
            }
        }

        [Fact]
        public void AppConfigColourParser_ReadsAppSettingsOrTheFallback()
        {
            // TestColour's setting (10,20,30) overrides the fallback, and alpha defaults to 255.
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), AppConfigColourParser.GetColour("TestColour", "1,2,3"));
            // A missing key falls back to the default string, whose fourth component is the alpha.
            Assert.Equal(Color.FromArgb(128, 1, 2, 3), AppConfigColourParser.GetColour("NoSuchKey", "1,2,3,128"));
            // An explicit alpha argument replaces the default alpha.
            Assert.Equal(Color.FromArgb(77, 10, 20, 30), AppConfigColourParser.GetColour("TestColour", "1,2,3", 77));
            // Malformed settings, an empty fallback, and components above 255 all give white.
            Assert.Equal(Color.White, AppConfigColourParser.GetColour("MalformedColour", "1,2,3"));
            Assert.Equal(Color.White, AppConfigColourParser.GetColour("NoSuchKey", ""));
            Assert.Equal(Color.White, AppConfigColourParser.GetColour("NoSuchKey", "300,2,3"));
            // ClearColour's setting resolves to transparent.
            Assert.Equal(Color.Transparent, AppConfigColourParser.GetColour("ClearColour", "1,2,3"));
        }

        private sealed class FillStyle : IRenderStyle
        {
            public void Render(Bitmap output)
            {
                using (var graphics = Graphics.FromImage(output))
                {
                    graphics.Clear(Color.Blue);
                }
            }
        }

        /// <summary>
        /// Copies pixel (0,0) of the Texture image produced by an earlier style, and of the Phase
        /// input, into output pixels (0,0) and (1,0).
        /// </summary>
        private sealed class CopyStyle : BaseRenderStyle
        {
            public CopyStyle(RenderManager renderManager) : base(renderManager) { }

            public override void Render(Bitmap output)
            {
                var generated = _renderManager.GetRenderInputImage(ImageRenderType.Texture);
                var input = _renderManager.GetRenderInputImage(ImageRenderType.Phase, RenderManager.ResourceType.Input);
                output.SetPixel(0, 0, generated.GetPixel(0, 0));
                output.SetPixel(1, 0, input.GetPixel(0, 0));
            }
        }

        [Fact]
        public void RenderManager_LaterStyleReadsTheImageAnEarlierOneGenerated()
        {
            var manager = new RenderManager(new Size(4, 4));
            using (var input = new Bitmap(4, 4))
            using (var output = new Bitmap(4, 4))
            {
                input.SetPixel(0, 0, Color.Green);
                manager.AddInput(input, ImageRenderType.Phase);
                manager.AddRenderStyle(new FillStyle(), ImageRenderType.Texture);
                // Added after FillStyle, so when it runs the Texture image already holds
                // FillStyle's blue.
                manager.AddRenderStyle(new CopyStyle(manager), ImageRenderType.None);
                manager.Render(output);

                Assert.Equal(Color.Blue.ToArgb(), output.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Green.ToArgb(), output.GetPixel(1, 0).ToArgb());
                // Nothing was registered under Reference, so the list is empty.
                Assert.Empty(manager.GetRenderInputImages(ImageRenderType.Reference));

                // a manager with a longer queue on the same thread rebuilds the thread's buffers and disposes the old ones
                var longer = new RenderManager(new Size(4, 4));
                longer.AddRenderStyle(Enumerable.Repeat(Tuple.Create<IRenderStyle, ImageRenderType>(new FillStyle(), ImageRenderType.Texture), 3));
                Bitmap oldBuffer = null;
                var thread = new Thread(() =>
                {
                    manager.Render(output);
                    // Keeps this thread's Texture buffer from the first manager so the assertion
                    // below can show it was disposed.
                    oldBuffer = manager.GetRenderInputImage(ImageRenderType.Texture);
                    longer.Render(output);
                });
                thread.Start();
                thread.Join();
                // Reading Width from a disposed Bitmap throws ArgumentException, which shows the
                // buffer was disposed.
                Assert.Throws<ArgumentException>(() => oldBuffer.Width);
            }
        }
    }
}
