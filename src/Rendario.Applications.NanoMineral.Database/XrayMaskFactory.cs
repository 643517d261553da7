/*
 * Inflates a stored represented-region mask into a byte array indexed [row, column, 0] and sized
 * to the region, the shape that RegionSegment.Contains indexes.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;

namespace Rendario.Applications.NanoMineral.Database
{
    // A represented-region mask is stored deflated, one byte a pixel, row by row (non-zero: inside).
    public static class XrayMaskFactory
    {
        public static byte[,,] DecompressRepresentedRegionMask(byte[] compressedMask, Rectangle representedRegion)
        {
            // Only the rectangle's size is used here, so the mask itself carries no position in
            // the image.
            var mask = new byte[representedRegion.Height, representedRegion.Width, 1];
            using (var deflate = new DeflateStream(new MemoryStream(compressedMask), CompressionMode.Decompress))
            {
                for (var y = 0; y < representedRegion.Height; y++)
                {
                    for (var x = 0; x < representedRegion.Width; x++)
                    {
                        mask[y, x, 0] = (byte)deflate.ReadByte();
                    }
                }
            }
            return mask;
        }
    }
}
