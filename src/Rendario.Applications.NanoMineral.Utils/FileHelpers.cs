using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class FileHelpers
    {
        /// <summary>
        /// Copies a pyramid folder: every .tif tile is written as grey values (the mean of R, G and B, alpha 255),
        /// other files (the parameters file) are copied as they are. Reports the percentage of files done.
        /// </summary>
        public static void CopyDirectoryForce8Bit(string sourceDirectory, string targetDirectory, Action<double> progressUpdate)
        {
            var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var target = Path.Combine(targetDirectory, files[i].Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (files[i].EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    using (var source = TileFile.Load(files[i]))
                    using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
                    {
                        using (var from = LockedBitmap.CreateReadonly(source))
                        using (var to = LockedBitmap.CreateWriteOnly(bitmap))
                        {
                            for (var y = 0; y < to.Height; y++)
                            {
                                for (var x = 0; x < to.Width; x++)
                                {
                                    from.GetPixel(x, y, out var r, out var g, out var b, out _);
                                    var grey = (r + g + b + 1) / 3;
                                    to[x, y] = Color.FromArgb(255, grey, grey, grey);
                                }
                            }
                        }
                        bitmap.Save(target, ImageFormat.Tiff);
                    }
                }
                else
                {
                    File.Copy(files[i], target, true);
                }
                progressUpdate(100.0 * (i + 1) / files.Length);
            }
        }
    }
}
