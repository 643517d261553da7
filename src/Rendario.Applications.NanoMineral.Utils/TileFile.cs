/*
 * Read loads a tile into an int array of ARGB values and returns null when the file does not
 * exist. Write creates the folder and saves such an array as a TIFF. UpdateQueue treats a null
 * read as a black tile.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Rendario.Applications.NanoMineral.Utils
{
    // Reads and writes pyramid tiles: TIFF files written by GDI+ as 32bpp ARGB, as ARGB values row by row.
    public static class TileFile
    {
        /// <summary>
        /// Opaque black as an ARGB int, the fill for new and missing tiles.
        /// </summary>
        public static readonly int Black = Color.Black.ToArgb();

        public static Bitmap Load(string path)
        {
            // The file is read into memory first, so the Bitmap does not hold the file open or
            // locked while it lives.
            return File.Exists(path) ? new Bitmap(new MemoryStream(File.ReadAllBytes(path))) : null;
        }

        public static int[] Read(string path)
        {
            using (var bitmap = Load(path))
            {
                if (bitmap == null)
                {
                    return null;
                }
                using (var locked = LockedBitmap.CreateReadonly(bitmap))
                {
                    var pixels = new int[locked.Width * locked.Height];
                    for (var y = 0; y < locked.Height; y++)
                    {
                        for (var x = 0; x < locked.Width; x++)
                        {
                            locked.GetPixel(x, y, out var r, out var g, out var b, out var a);
                            // Packs the channels from high byte to low as alpha, red, green, blue:
                            // a 255, r 16, g 32 and b 48 give 0xFF102030.
                            pixels[y * locked.Width + x] = a << 24 | r << 16 | g << 8 | b;
                        }
                    }
                    return pixels;
                }
            }
        }

        public static int[] CreateBlack(Size size)
        {
            var pixels = new int[size.Width * size.Height];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Black;
            }
            return pixels;
        }

        /// <summary>
        /// pixels must hold at least Width x Height values, row by row.
        /// </summary>
        public static void Write(string path, int[] pixels, Size size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                using (var locked = LockedBitmap.CreateWriteOnly(bitmap))
                {
                    for (var y = 0; y < size.Height; y++)
                    {
                        for (var x = 0; x < size.Width; x++)
                        {
                            locked[x, y] = Color.FromArgb(pixels[y * size.Width + x]);
                        }
                    }
                }
                bitmap.Save(path, ImageFormat.Tiff);
            }
        }
    }
}
