/*
 * Settable description of a tiled image pyramid: path template, image size, tile size and step.
 */
using System.Drawing;

namespace PyramidRenderer.ImagePyramid
{
    public class PyramidParameters
    {
        public string FilePathTemplate { get; set; }
        public Size ImageSize { get; set; }
        public Size TileSize { get; set; }
        public int Step { get; set; }
    }
}
