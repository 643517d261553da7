/*
 * Holds three bitmap caches, for 8-bit, 32-bit and compound tiles, shared by the pyramids given
 * this object. Clear empties all three, as UpdateQueue.Flush does after it rewrites tile files.
 */
using PyramidRenderer;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public class PyramidImageCache
    {
        public PerseusBitmapCache SharedTileImageCache8B { get; } = new PerseusBitmapCache();
        public PerseusBitmapCache SharedTileImageCache32B { get; } = new PerseusBitmapCache();
        public PerseusBitmapCache SharedCompoundTileImageCache { get; } = new PerseusBitmapCache();

        public void Clear()
        {
            SharedTileImageCache8B.Clear();
            SharedTileImageCache32B.Clear();
            SharedCompoundTileImageCache.Clear();
        }
    }
}
