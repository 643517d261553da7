/*
 * Lays out an on-disk image pyramid and reads its layout back. The constructor creates the folder
 * and writes the parameters file, and GetPyramidParameters parses such a file into
 * PyramidParameters. Tile paths, tile size, overall size and level count are forwarded to a
 * PyramidInfo built from the same parameters, so the file and the in-memory description match at
 * creation.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using PyramidRenderer.ImagePyramid;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    // A pyramid on disk with pixel values of type T. Creating it writes the parameters file into its folder,
    // one key=value a line: ImageSize=w,h, TileSize=w,h, Step=n, FilePathTemplate=l_{l}\c_{c}\tile_{r}.tif.
    // Its tiles are written by update queues.
    public abstract class Pyramid<T> : IPyramidInfo
    {
        public const string ParametersFileName = "parameters.txt";
        private readonly IPyramidInfo _info;

        /// <summary>
        /// Tiles are always 1024 by 1024 with step 1. Directory.CreateDirectory leaves an existing
        /// folder as it is, and WriteAllLines replaces any earlier parameters file.
        /// </summary>
        protected Pyramid(string path, Size size, PyramidImageCache cache)
        {
            var parameters = new PyramidParameters
            {
                FilePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif",
                ImageSize = size,
                TileSize = new Size(1024, 1024),
                Step = 1,
            };
            Directory.CreateDirectory(path);
            File.WriteAllLines(Path.Combine(path, ParametersFileName), new[]
            {
                $"ImageSize={size.Width},{size.Height}",
                $"TileSize={parameters.TileSize.Width},{parameters.TileSize.Height}",
                $"Step={parameters.Step}",
                $"FilePathTemplate={parameters.FilePathTemplate}",
            });
            _info = new PyramidInfo(path, parameters);
            Cache = cache;
        }

        public PyramidImageCache Cache { get; }

        /// <summary>
        /// Splits each line at its first '=' only, so a value may itself contain '='. A duplicate
        /// key makes ToDictionary throw, a line with no '=' fails on pair[1], and a missing key
        /// throws on lookup.
        /// </summary>
        public static PyramidParameters GetPyramidParameters(string path)
        {
            var values = File.ReadAllLines(Path.Combine(path, ParametersFileName))
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair[1]);
            return new PyramidParameters
            {
                ImageSize = ParseSize(values["ImageSize"]),
                TileSize = ParseSize(values["TileSize"]),
                Step = int.Parse(values["Step"]),
                FilePathTemplate = values["FilePathTemplate"],
            };
        }

        /// <summary>
        /// Expects "w,h": for example "4096,2048" gives Size(4096, 2048), and any further
        /// comma-separated parts are ignored.
        /// </summary>
        private static Size ParseSize(string text)
        {
            var parts = text.Split(',');
            return new Size(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        public string PathToTile(int level, int column, int row) => _info.PathToTile(level, column, row);
        public Size TileSize => _info.TileSize;
        public Size OverallSize => _info.OverallSize;
        public int Levels => _info.Levels;
    }
}
