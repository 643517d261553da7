using System.Drawing;

namespace Rendario.Applications.NanoMineral.ProcessingTypes.GrayScalePyramid
{
    /// <summary>Creates the grey pyramid of the given image size in a folder (Autofac delegate factory).</summary>
    public delegate IGrayScalePyramid Factory(string path, Size size, PyramidImageCache cache);
}
