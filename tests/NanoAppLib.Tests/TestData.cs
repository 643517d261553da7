using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NanoAppLib.Tests
{
    /// <summary>A temp folder for one test, and the tiles it writes.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nanoapplib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public static void SaveTile(string file, int size, Action<Bitmap> draw)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Black);
                }
                draw(bitmap);
                bitmap.Save(file, ImageFormat.Tiff);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
