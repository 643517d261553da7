/*
 * Copies pixels between bitmaps through LockedBitmap byte buffers rather than through GDI+
 * drawing.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class BitmapExtensions
    {
        // Copies the source's pixels, alpha included, into the destination (pixel by pixel: GDI+ drawing is not safe on Mono while other threads draw).
        public static void DrawInto(this Bitmap source, Bitmap destination)
        {
            using (var read = LockedBitmap.CreateReadonly(source))
            using (var write = LockedBitmap.CreateWriteOnly(destination))
            {
                // Only the overlap is copied: a 100x50 source into an 80x60 destination copies
                // 80x50, and the destination's other pixels keep their values.
                for (var y = 0; y < Math.Min(read.Height, write.Height); y++)
                {
                    for (var x = 0; x < Math.Min(read.Width, write.Width); x++)
                    {
                        read.GetPixel(x, y, out var r, out var g, out var b, out var a);
                        write[x, y] = Color.FromArgb(a, r, g, b);
                    }
                }
            }
        }

        /// <summary>
        /// Paints colour wherever the source pixel has any non-zero red, green or blue, whatever
        /// its alpha. It walks the destination's size, so the source must be at least that large.
        /// </summary>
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
