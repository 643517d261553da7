using System;
using System.Drawing;
using System.IO;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class FileHelpers
    {
        // Copies a pyramid folder: every .tif tile is written as grey values (the mean of R, G and B, alpha 255),
        // other files (the parameters file) are copied as they are. Reports the percentage of files done.
        public static void CopyDirectoryForce8Bit(string sourceDirectory, string targetDirectory, Action<double> progressUpdate)
        {
            var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var target = Path.Combine(targetDirectory, files[i].Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (files[i].EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                {
                    var pixels = TileFile.Read(files[i]);
                    for (var p = 0; p < pixels.Length; p++)
                    {
                        var colour = Color.FromArgb(pixels[p]);
                        var grey = (colour.R + colour.G + colour.B + 1) / 3;
                        pixels[p] = Color.FromArgb(255, grey, grey, grey).ToArgb();
                    }
                    // tiles are square
                    var side = (int)Math.Sqrt(pixels.Length);
                    TileFile.Write(target, pixels, new Size(side, side));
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
