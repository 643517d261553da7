/*
 * Creates a grey pyramid from a path and size, using the given cache.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.ProcessingTypes.GrayScalePyramid
{
    public delegate IGrayScalePyramid Factory(string path, Size size, PyramidImageCache cache);
}
