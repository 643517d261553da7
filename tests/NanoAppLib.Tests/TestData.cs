using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using NanoMineralModel.Classification.Pyramids;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace NanoAppLib.Tests
{
    /// <summary>A temp folder for one test, and the tiles it writes.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nanoapplib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public static void SaveTile(string file, int size, Action<Bitmap> draw)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Black);
                }
                draw(bitmap);
                bitmap.Save(file, ImageFormat.Tiff);
            }
        }

        /// <summary>A grey pyramid of the given size holding the value in the areas.</summary>
        public static void WritePyramid(string folder, Size size, double value, params Rectangle[] areas)
        {
            var queue = new UpdateQueue<double>(new GrayScalePyramid(folder, size, new PyramidImageCache()));
            foreach (var area in areas)
            {
                queue.Add(new ImageRegion(area, new[] { new RegionSegment(area, null) }), value);
            }
            queue.Flush();
        }

        /// <summary>A compositional range of its own solid solution, named and coloured at the range level.</summary>
        public static CompositionalRangeEntry Mineral(string name, Color colour) =>
            new CompositionalRangeEntry(new SolidSolutionCompositionalRangeId(new SolidSolution { Id = Guid.NewGuid() }, new CompositionalRange { Id = Guid.NewGuid() }),
                new Dictionary<Level, string> { { Level.CompositionalRange, name } }, new Dictionary<Level, Color> { { Level.CompositionalRange, colour } });

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
