using System.Drawing;

namespace PyramidRenderer.ImagePyramid
{
    /// <summary>The parameters of an on-disk image pyramid, stored in a small text file in its folder.</summary>
    public class PyramidParameters
    {
        public string FilePathTemplate { get; set; }
        public Size ImageSize { get; set; }
        public Size TileSize { get; set; }
        public int Step { get; set; }
    }
}
