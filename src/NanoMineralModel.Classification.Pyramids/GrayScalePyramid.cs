using System;
using System.Drawing;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    // A grey pyramid: a value v in [0,1] is stored as round(255 v) in R, G and B; 0 means nothing.
    public class GrayScalePyramid : Pyramid<double>, IGrayScalePyramid, IDisposable
    {
        public delegate IGrayScalePyramid Factory(string path, Size size, PyramidImageCache cache);

        public GrayScalePyramid(string path, Size size, PyramidImageCache cache)
            : base(path, size, cache)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ColourPyramid : Pyramid<Color>, IColourPyramid
    {
        public delegate IColourPyramid Factory(string path, Size size, PyramidImageCache cache);

        public ColourPyramid(string path, Size size, PyramidImageCache cache)
            : base(path, size, cache)
        {
        }
    }
}
