using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class BitmapExtensions
    {
        /// <summary>Copies the source's pixels, alpha included, into the destination.</summary>
        public static void DrawInto(this Bitmap source, Bitmap destination)
        {
            using (var graphics = Graphics.FromImage(destination))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.DrawImage(source, new Rectangle(0, 0, destination.Width, destination.Height));
            }
        }

        /// <summary>Paints the colour wherever the source has a pixel that is not black.</summary>
        public static void DrawNonBlackPixels(this LockedBitmap destination, LockedBitmap source, Color colour)
        {
            for (var y = 0; y < destination.Height; y++)
            {
                for (var x = 0; x < destination.Width; x++)
                {
                    source.GetPixel(x, y, out var r, out var g, out var b, out _);
                    if ((r | g | b) != 0)
                    {
                        destination[x, y] = colour;
                    }
                }
            }
        }
    }
}
