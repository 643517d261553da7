// Stand-in for the product's PyramidRenderer (the tiled image-pyramid viewer): a plain tile provider that loads the
// files an ImageRenderer asks for and has it render the tile. Not the real renderer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Rendario.Applications.NanoMineral.Utils;

namespace PyramidRenderer
{
    public class PerseusBitmapCache
    {
        private readonly ConcurrentDictionary<string, Bitmap> _bitmaps = new ConcurrentDictionary<string, Bitmap>();

        public Bitmap GetOrLoad(string path)
        {
            return _bitmaps.GetOrAdd(path, p =>
            {
                using (var fromFile = TileFile.Load(p))
                {
                    if (fromFile == null)
                    {
                        return null;
                    }
                    var copy = new Bitmap(fromFile.Width, fromFile.Height, PixelFormat.Format32bppArgb);
                    fromFile.DrawInto(copy);
                    return copy;
                }
            });
        }

        public Bitmap GetOrAdd(string key, Func<string, Bitmap> create) => _bitmaps.GetOrAdd(key, create);

        public void Clear()
        {
            _bitmaps.Clear();
        }
    }

    public abstract class ComputedTileImageProvider : IDisposable
    {
        private readonly string _fileSystemLocation;
        private readonly PerseusBitmapCache _cache32b;
        private readonly PerseusBitmapCache _compoundCache;

        protected ComputedTileImageProvider(string fileSystemLocation, Size tileSize, PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache, bool flag)
        {
            _fileSystemLocation = fileSystemLocation;
            TileSize = tileSize;
            _cache32b = cache32b;
            _compoundCache = compoundCache;
        }

        public Size TileSize { get; }

        protected abstract ImageRenderer CreateImageRenderer(int level, int column, int row);

        public Bitmap GetImage(int level, int column, int row, bool flag)
        {
            var renderer = CreateImageRenderer(level, column, row);
            var key = $"{_fileSystemLocation}|{level}|{column}|{row}|{renderer.Version}";
            return _compoundCache.GetOrAdd(key, k =>
            {
                var inputs = renderer.GetFilesRequired()
                    .Select(f => Tuple.Create(_cache32b.GetOrLoad(f.Item1) ?? _cache32b.GetOrAdd("black", b => new Bitmap(TileSize.Width, TileSize.Height)), f.Item2))
                    .ToList();
                var output = new Bitmap(TileSize.Width, TileSize.Height);
                renderer.RenderCompoundImage(inputs, output);
                return output;
            });
        }

        public void Dispose()
        {
            _compoundCache.Clear();
        }
    }

    public abstract class ImageRenderer
    {
        protected ImageRenderer(ComputedTileImageProvider owner, int level, int column, int row, string version)
        {
            Owner = owner;
            Level = level;
            Column = column;
            Row = row;
            Version = version;
        }

        public ComputedTileImageProvider Owner { get; }
        public int Level { get; }
        public int Column { get; }
        public int Row { get; }
        public string Version { get; }

        public abstract bool StillCurrent { get; }

        public IEnumerable<Tuple<string, int>> GetFilesRequired() => GetFilesRequiredInternal();

        protected abstract IEnumerable<Tuple<string, int>> GetFilesRequiredInternal();

        public abstract void RenderCompoundImage(IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output);

        public abstract ImageRenderer CloneRequestWhenMovedToNewLocation(int level, int column, int row);
    }

    public static class Utilities
    {
        public static Color ConvertColor(Color colour) => colour;
    }
}
