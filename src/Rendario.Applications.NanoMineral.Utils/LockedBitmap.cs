/*
 * Locks a whole bitmap in its own pixel format and copies its bits into a managed buffer, where
 * pixels are read and set. Dispose copies the buffer back when the bitmap was opened for writing,
 * then unlocks it. Changes reach the bitmap only at Dispose, and the bitmap stays locked until
 * then.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Applications.NanoMineral.Utils
{
    public sealed class LockedBitmap : IDisposable
    {
        private readonly Bitmap _bitmap;
        private readonly BitmapData _data;
        private readonly byte[] _bytes;
        private readonly bool _write;
        private readonly Color[] _palette;

        private LockedBitmap(Bitmap bitmap, bool write)
        {
            _bitmap = bitmap;
            _write = write;
            Width = bitmap.Width;
            Height = bitmap.Height;
            // Bytes per pixel come from the format's bit count: 32bpp gives 4 and 8bpp indexed
            // gives 1.
            BytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                _palette = bitmap.Palette.Entries;
            }

            // a write lock also reads the bits, so the pixels that are not written keep their value
            _data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), write ? ImageLockMode.ReadWrite : ImageLockMode.ReadOnly, bitmap.PixelFormat);
            // Stride is a row's byte length including any padding, so rows are addressed by Stride
            // rather than Width.
            _bytes = new byte[_data.Stride * Height];
            Marshal.Copy(_data.Scan0, _bytes, 0, _bytes.Length);
        }

        public static LockedBitmap CreateReadonly(Bitmap bitmap)
        {
            return new LockedBitmap(bitmap, false);
        }

        public static LockedBitmap CreateWriteOnly(Bitmap bitmap)
        {
            return new LockedBitmap(bitmap, true);
        }

        public int BytesPerPixel { get; }
        public int Width { get; }
        public int Height { get; }

        public int PixelOffset(int x, int y)
        {
            // With a Stride of 400 and 4 bytes a pixel, pixel (3, 2) is at byte 812.
            return y * _data.Stride + x * BytesPerPixel;
        }

        /// <summary>
        /// Takes a byte offset, as returned by PixelOffset, not coordinates.
        /// </summary>
        public byte GetPixelIndex(int offset)
        {
            return _bytes[offset];
        }

        public void GetPixel(int x, int y, out byte r, out byte g, out byte b, out byte a)
        {
            var offset = PixelOffset(x, y);
            // One-byte pixels are palette indices, looked up in the palette kept for 8bpp indexed
            // bitmaps.
            if (BytesPerPixel == 1)
            {
                var colour = _palette[_bytes[offset]];
                r = colour.R;
                g = colour.G;
                b = colour.B;
                a = colour.A;
                return;
            }

            // Multi-byte pixels are stored B, G, R, A in memory, as GDI+ lays out 32-bit ARGB.
            b = _bytes[offset];
            g = _bytes[offset + 1];
            r = _bytes[offset + 2];
            a = _bytes[offset + 3];
        }

        public Color this[int x, int y]
        {
            set
            {
                // Writes all four bytes in that same order, so it needs a 4-byte format.
                var offset = PixelOffset(x, y);
                _bytes[offset] = value.B;
                _bytes[offset + 1] = value.G;
                _bytes[offset + 2] = value.R;
                _bytes[offset + 3] = value.A;
            }
        }

        public void Dispose()
        {
            if (_write)
            {
                Marshal.Copy(_bytes, 0, _data.Scan0, _bytes.Length);
            }
            _bitmap.UnlockBits(_data);
        }
    }
}
