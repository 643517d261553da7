using System.IO;

namespace NanoMineralModel.Classification.Pyramids
{
    /// <summary>The measured BSE pyramid of a measurement: "BseImage-&lt;measurement id&gt;/0/data" in its data folder (as TileSetOpenerFactory looks for it).</summary>
    public static class BsePyramid
    {
        public static string PyramidDirectory(string dataDirectory, string measurementId)
        {
            return Path.Combine(dataDirectory, "BseImage-" + measurementId, "0", "data");
        }
    }
}
