// Stand-in for the product's PyramidRenderer image pyramid: paints the provider's tiles of the level that
// fits the destination's scale, synchronously. Not the real viewer.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using NanoMineralModel.Classification.Pyramids;

namespace PyramidRenderer.Various
{
    public class ImagePyramid : IDisposable
    {
        private readonly Size _tileSize;
        private readonly Point _origin;
        private readonly Size _overallSize;
        private readonly ComputedTileImageProvider _tileProvider;

        public ImagePyramid(Size tileSize, Point origin, Size overallSize, ComputedTileImageProvider tileProvider)
        {
            _tileSize = tileSize;
            _origin = origin;
            _overallSize = overallSize;
            _tileProvider = tileProvider;
        }

        public event EventHandler DetailCacheUpdated;

        public void Paint(Rectangle sourceArea, Rectangle destinationArea, Graphics graphics, ImageAttributes imageAttributes, bool enableLowResFallback, bool flag)
        {
            var fullResolution = PyramidInfo.LevelCount(_overallSize) - 1;
            var reduction = 0;
            while (reduction < fullResolution && (double)destinationArea.Width / sourceArea.Width * (1 << reduction) <= 0.5)
            {
                reduction++;
            }
            var factor = 1 << reduction;
            var scaleX = (double)destinationArea.Width / sourceArea.Width * factor;
            var scaleY = (double)destinationArea.Height / sourceArea.Height * factor;
            var source = RectangleF.FromLTRB((sourceArea.Left - _origin.X) / (float)factor, (sourceArea.Top - _origin.Y) / (float)factor,
                (sourceArea.Right - _origin.X) / (float)factor, (sourceArea.Bottom - _origin.Y) / (float)factor);

            for (var row = Math.Max(0, (int)(source.Top / _tileSize.Height)); row * _tileSize.Height < source.Bottom; row++)
            {
                for (var column = Math.Max(0, (int)(source.Left / _tileSize.Width)); column * _tileSize.Width < source.Right; column++)
                {
                    var tile = new RectangleF(column * _tileSize.Width, row * _tileSize.Height, _tileSize.Width, _tileSize.Height);
                    tile.Intersect(source);
                    if (tile.IsEmpty)
                    {
                        continue;
                    }
                    var image = _tileProvider.GetImage(fullResolution - reduction, column, row, true);
                    var destination = new RectangleF((float)(destinationArea.X + (tile.X - source.X) * scaleX), (float)(destinationArea.Y + (tile.Y - source.Y) * scaleY),
                        (float)(tile.Width * scaleX), (float)(tile.Height * scaleY));
                    graphics.DrawImage(image, Rectangle.Round(destination), tile.X - column * _tileSize.Width, tile.Y - row * _tileSize.Height,
                        tile.Width, tile.Height, GraphicsUnit.Pixel, imageAttributes);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
