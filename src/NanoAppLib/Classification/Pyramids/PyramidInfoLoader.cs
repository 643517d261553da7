/*
 * Loads pyramid information for a path by reading its parameters through the byte-typed pyramid
 * and pairing them with that path.
 */
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel.Classification;
using NanoMineralModel.Classification.Pyramids;

namespace NanoAppLib.Classification.Pyramids
{
    public class PyramidInfoLoader : IPyramidInfoLoader
    {
        public IPyramidInfo LoadFromPath(string path)
        {
            return new PyramidInfo(path, Pyramid<byte>.GetPyramidParameters(path));
        }
    }
}
