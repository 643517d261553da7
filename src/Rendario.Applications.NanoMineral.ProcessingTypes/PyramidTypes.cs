/*
 * Pyramid contracts: a loader by path, grey and colour pyramids that each expose their tile cache,
 * and a flushable update queue.
 */
namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IPyramidInfoLoader
    {
        IPyramidInfo LoadFromPath(string path);
    }

    public interface IGrayScalePyramid : IPyramidInfo
    {
        PyramidImageCache Cache { get; }
    }

    public interface IColourPyramid : IPyramidInfo
    {
        PyramidImageCache Cache { get; }
    }

    public interface IUpdateQueue
    {
        void Flush();
    }
}
