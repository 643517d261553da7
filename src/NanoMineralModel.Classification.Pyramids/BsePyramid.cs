using System.IO;

namespace NanoMineralModel.Classification.Pyramids
{
    // The measured BSE pyramid of a measurement: "BseImage-<measurement id>/0/data" in its data folder (as TileSetOpenerFactory looks for it).
    public static class BsePyramid
    {
        public static string PyramidDirectory(string dataDirectory, string measurementId)
        {
            return Path.Combine(dataDirectory, "BseImage-" + measurementId, "0", "data");
        }
    }
}
