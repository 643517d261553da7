namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>Reads the layout of the pyramid stored in a folder.</summary>
    public interface IPyramidInfoLoader
    {
        IPyramidInfo LoadFromPath(string path);
    }

    /// <summary>A grey pyramid on disk that update queues write: its layout and the tile cache that shows it.</summary>
    public interface IGrayScalePyramid : IPyramidInfo
    {
        PyramidImageCache Cache { get; }
    }

    /// <summary>A colour pyramid on disk that update queues write: its layout and the tile cache that shows it.</summary>
    public interface IColourPyramid : IPyramidInfo
    {
        PyramidImageCache Cache { get; }
    }

    /// <summary>Updates of a pyramid that are written when flushed.</summary>
    public interface IUpdateQueue
    {
        void Flush();
    }
}
