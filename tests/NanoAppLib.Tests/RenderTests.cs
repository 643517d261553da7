/*
 * Renders single 1024x1024 tiles through a NanoTileRenderer fed by small pyramids with a few lit
 * pixels. It checks pixel colours for mineral layers, element layers and a BSE texture layer,
 * drawn alone or under minerals. Pyramid writes the one level-10 tile, and Renderer wires the
 * shaders and layer dictionaries. Texture and Minerals build display options, and Render asks a
 * TileImageProvider for tile (10, 0, 0). Two further tests check which branch RenderStyleFactory
 * picks, and the BSE background and porosity ranges derived from stubbed thresholds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NanoAppLib.ProcessedResultsRendering;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using PyramidRenderer;
using PyramidRenderer.ImagePyramid;
using PyramidRenderer.Shaders;
using PyramidRenderer.Various;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using Xunit;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace NanoAppLib.Tests
{
    public class RenderTests : IDisposable
    {
        private static readonly Size TileSize = new Size(1024, 1024);
        private readonly TempFolder _temp = new TempFolder();

        public void Dispose() => _temp.Dispose();

        /// <summary>A pyramid of one full-resolution tile (level 10), with the given grey value at the given pixels.</summary>
        private IPyramidInfo Pyramid(string name, int value, params Point[] lit)
        {
            // Image and tile size are equal, so the pyramid holds exactly one tile; l, c and r in
            // the template stand for level, column and row.
            IPyramidInfo info = new PyramidInfo(System.IO.Path.Combine(_temp.Path, name), new PyramidParameters
            {
                FilePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif", ImageSize = TileSize, TileSize = TileSize, Step = 1,
            });
            TempFolder.SaveTile(info.PathToTile(10, 0, 0), TileSize.Width, b => Array.ForEach(lit, p => b.SetPixel(p.X, p.Y, Color.FromArgb(255, value, value, value))));
            return info;
        }

        private static CompositionalRangeEntry Mineral(string name, Color colour) => TempFolder.Mineral(name, colour);

        /// <summary>
        /// Element and texture dictionaries default to empty ones, so a test supplies only the
        /// layers it exercises; reporting stays null unless the filter test passes stubs.
        /// </summary>
        private static NanoTileRenderer Renderer(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, IPyramidInfo> minerals,
            IReadOnlyDictionary<TextureLayer, IPyramidInfo> textures = null, IReadOnlyDictionary<int, IPyramidInfo> elements = null, IBseReporting reporting = null) =>
            new NanoTileRenderer(new MultiChannelCorrelatorEx(new MultiChannelCorrelator(TileSize, false, false)),
                new TextureLayerRenderer(new SmartOverlayShader(TileSize)), new RangeFilterShader(TileSize), minerals,
                elements ?? new Dictionary<int, IPyramidInfo>(), new ElementDatabase(), textures ?? new Dictionary<TextureLayer, IPyramidInfo>(),
                null, reporting, new EmptyTileManager());

        private static TextureDisplayOptions Texture(TextureLayer layer, IHeatMap heatMap = null, ImageStretching stretching = ImageStretching.None, ThresholdedHistogram histogram = null) =>
            new TextureDisplayOptions(layer, heatMap ?? HeatMapFactory.GrayscaleHeatMap, stretching, histogram);

        /// <summary>
        /// Shows the given ranges at compositional-range level over the given texture options.
        /// </summary>
        private static MineralDisplayOptions Minerals(TextureDisplayOptions texture, params CompositionalRangeEntry[] minerals) =>
            new MineralDisplayOptions(minerals, Level.CompositionalRange, false, texture, new UnclassifiedDisplayOptions(false, Color.Gray));

        private Bitmap Render(NanoTileRenderer renderer, DisplayOptions options)
        {
            // A fresh provider and fresh caches are built on each call, so one render cannot reuse
            // images cached by an earlier one.
            var caches = Enumerable.Range(0, 3).Select(i => new PerseusBitmapCache()).ToList();
            var provider = new TileImageProvider(_temp.Path, TileSize, caches[0], caches[1], caches[2], renderer) { DisplayOptions = options };
            return provider.GetImage(10, 0, 0, true);
        }

        /// <summary>
        /// Alpha is left out; transparency is asserted separately where it matters.
        /// </summary>
        private static void AssertRgb(Color expected, Color actual) => Assert.Equal((expected.R, expected.G, expected.B), (actual.R, actual.G, actual.B));

        [Fact]
        public void MineralLayers_ShowTheirColours_PorosityFlat_SingleLayerTinted_AllBlackLoadsNothing()
        {
            var quartz = Mineral("Quartz", Color.Red);
            var pyrite = Mineral("Pyrite", Color.Yellow);
            var porosity = Mineral("Porosity", Color.Blue);
            var empty = Mineral("Empty", Color.Green);
            var alsoEmpty = Mineral("Also empty", Color.Green);
            var renderer = Renderer(new Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo>
            {
                { quartz.Id, Pyramid("quartz", 255, new Point(1, 1)) },
                { pyrite.Id, Pyramid("pyrite", 255, new Point(2, 2)) },
                { porosity.Id, Pyramid("porosity", 255, new Point(3, 3)) },
                { empty.Id, Pyramid("empty", 255) },
                { alsoEmpty.Id, Pyramid("also empty", 255) },
            });

            // Each lit pixel takes its mineral's colour, while (4,4), lit in no pyramid, stays
            // black.
            var image = Render(renderer, Minerals(Texture(null), quartz, pyrite, porosity, empty));
            AssertRgb(Color.Red, image.GetPixel(1, 1));
            AssertRgb(Color.Yellow, image.GetPixel(2, 2));
            AssertRgb(Color.Blue, image.GetPixel(3, 3));
            AssertRgb(Color.Black, image.GetPixel(4, 4));

            // With only pyrite selected, quartz's lit pixel at (1,1) comes out fully transparent
            // rather than red.
            var single = Render(renderer, Minerals(Texture(null), pyrite));
            AssertRgb(Color.Yellow, single.GetPixel(2, 2));
            Assert.Equal(0, single.GetPixel(1, 1).A);

            var options = Minerals(Texture(null), empty, alsoEmpty);
            // Both selected pyramids are all black, so no tile file is listed as needed, yet the
            // rendered tile is still opaque black.
            Assert.Empty(renderer.ConfigureRenderCallback(options, 10, 0, 0).FilesRequired);
            Assert.Equal(Color.Black.ToArgb(), Render(renderer, options).GetPixel(5, 5).ToArgb());
        }

        [Fact]
        public void ElementLayers_UseTheElementDatabaseColours()
        {
            var renderer = Renderer(new Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo>(), elements: new Dictionary<int, IPyramidInfo>
            {
                { 26, Pyramid("Fe", 255, new Point(1, 1)) },
                { 29, Pyramid("Cu", 255, new Point(2, 2)) },
            });
            var image = Render(renderer, new ElementDisplayOptions(new[] { 26, 29 }, Texture(null)));
            AssertRgb(new ElementDatabase().GetElementColour(26), image.GetPixel(1, 1));
            AssertRgb(new ElementDatabase().GetElementColour(29), image.GetPixel(2, 2));
            // Guards that the two database colours differ, so the checks above really tell the two
            // element layers apart.
            Assert.NotEqual(image.GetPixel(1, 1), image.GetPixel(2, 2));
        }

        [Fact]
        public void TextureLayer_SmartRenderAndStretchedHeatMap()
        {
            var quartz = Mineral("Quartz", Color.Red);
            // The BSE texture is 128 along the diagonal from (0,0) to (7,7), so (1,1) lies under
            // both texture and quartz, while (3,3) lies under texture alone.
            var bse = Pyramid("bse", 128, Enumerable.Range(0, 8).Select(i => new Point(i, i)).ToArray());
            var minerals = new Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo>
            {
                { quartz.Id, Pyramid("quartz", 255, new Point(1, 1)) },
                { Mineral("Pyrite", Color.Yellow).Id, Pyramid("pyrite", 255, new Point(2, 2)) },
            };
            var renderer = Renderer(minerals, new Dictionary<TextureLayer, IPyramidInfo> { { TextureLayer.Bse, bse } });

            var smart = Render(renderer, Minerals(Texture(TextureLayer.Bse), quartz));
            // Smart render scales the mineral colour by the texture, so red at BSE 128 becomes
            // (128,0,0), and a texture-only pixel stays grey 128.
            AssertRgb(Color.FromArgb(128, 0, 0), smart.GetPixel(1, 1));
            AssertRgb(Color.FromArgb(128, 128, 128), smart.GetPixel(3, 3));

            var histogram = new Histogram();
            histogram.AddOne(128);
            histogram.AddOne(64);
            histogram.AddOne(250); // above the upper threshold, so not counted: 128 still stretches to the top
            var green = HeatMapFactory.ApplyColourToGrayScaleHeatmap(HeatMapFactory.GrayscaleHeatMap, Color.Lime);
            // The counted values are 64 and 128, so normalising stretches 128 to full intensity
            // and the lime heat map gives pure lime at (3,3); (3,4) has BSE 0 and is left
            // transparent.
            var texture = Render(renderer, Minerals(Texture(TextureLayer.Bse, green, ImageStretching.Normalised, new ThresholdedHistogram(histogram, 1, 200))));
            AssertRgb(Color.Lime, texture.GetPixel(3, 3));
            Assert.Equal(0, texture.GetPixel(3, 4).A);
        }

        [Fact]
        public void GetRenderType_Branches()
        {
            var pyramid = Pyramid("any", 255);
            var layers = new[] { new LayerToShow(Color.Red, pyramid) };
            var none = new LayerToShow[0];
            var filter = new BseRangeRenderOptions { FilterEnabled = true, RangeColor1 = Color.Red };
            // A texture with layers gives SmartRender, a texture alone gives Texture, and layers
            // alone give Composition. With neither, the result is RangesOnly when the filter has a
            // range colour and None when it has none.
            Assert.Equal(RenderStyleFactory.RenderType.SmartRender, RenderStyleFactory.GetRenderType(pyramid, layers, filter));
            Assert.Equal(RenderStyleFactory.RenderType.Texture, RenderStyleFactory.GetRenderType(pyramid, none, filter));
            Assert.Equal(RenderStyleFactory.RenderType.Composition, RenderStyleFactory.GetRenderType(null, layers, filter));
            Assert.Equal(RenderStyleFactory.RenderType.RangesOnly, RenderStyleFactory.GetRenderType(null, none, filter));
            Assert.Equal(RenderStyleFactory.RenderType.None, RenderStyleFactory.GetRenderType(null, none, new BseRangeRenderOptions { FilterEnabled = true }));
        }

        /// <summary>
        /// Stub thresholds whose changed flag and value each case sets.
        /// </summary>
        private class Threshold : IBseThreshold
        {
            public bool Changed { get; set; }
            public int CurrentValue { get; set; }
        }

        private class Reporting : IBseReporting
        {
            public IBseThreshold BackgroundThreshold { get; set; }
            public IBseThreshold PorosityThreshold { get; set; }
            public Histogram Histogram => null;
        }

        [Fact]
        public void ConfigureRenderFilter_PartitionsBackgroundAndPorosityRanges()
        {
            // Builds a renderer whose reporting carries the two thresholds, and returns the filter
            // it configures for no mineral layers and no texture.
            BseRangeRenderOptions Filter(bool backgroundChanged, int background, bool porosityChanged, int porosity) =>
                Renderer(new Dictionary<SolidSolutionCompositionalRangeId, IPyramidInfo>(), reporting: new Reporting
                {
                    BackgroundThreshold = new Threshold { Changed = backgroundChanged, CurrentValue = background },
                    PorosityThreshold = new Threshold { Changed = porosityChanged, CurrentValue = porosity },
                }).ConfigureRenderFilter(Minerals(Texture(null)), new LayerToShow[0]);

            var both = Filter(true, 50, true, 30);
            Assert.True(both.FilterEnabled && both.TextureFilterEnabled && both.IsTextureHistogramMode);
            // With background 50 and porosity 30, the first range runs from 0 to the porosity
            // value and the second from porosity to background.
            Assert.Equal(Tuple.Create(0, 30), both.FilterRange1);
            Assert.Equal(Tuple.Create(30, 50), both.FilterRange2);
            Assert.Equal(Color.FromArgb(255, 20, 75, 110), both.RangeColor1);
            // Swapping the two values gives a first range from 30 to 50.
            Assert.Equal(Tuple.Create(30, 50), Filter(true, 30, true, 50).FilterRange1);

            var backgroundOnly = Filter(true, 50, false, 30);
            // If only the background threshold changed, the first range collapses to (0,0) with a
            // transparent colour and the second spans 0 to 50. An unchanged background likewise
            // collapses the second range.
            Assert.Equal(Tuple.Create(0, 0), backgroundOnly.FilterRange1);
            Assert.Equal(Tuple.Create(0, 50), backgroundOnly.FilterRange2);
            Assert.Equal(0, backgroundOnly.RangeColor1.A);
            Assert.Equal(Tuple.Create(0, 0), Filter(false, 50, true, 30).FilterRange2);
        }
    }
}
