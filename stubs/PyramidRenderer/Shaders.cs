// Stand-in for the product's PyramidRenderer pixel shaders: each does the simplest pixel rule its name says.
using System;
using System.Drawing;
using Rendario.Applications.NanoMineral.Utils;

namespace PyramidRenderer.Shaders
{
    // The phase colours over the texture, at the texture's brightness; the texture where no phase is.
    public class SmartOverlayShader
    {
        public SmartOverlayShader(Size tileSize)
        {
        }

        public void Run(Bitmap texture, Bitmap overlay, Bitmap output)
        {
            using (var textureBits = LockedBitmap.CreateReadonly(texture))
            using (var overlayBits = LockedBitmap.CreateReadonly(overlay))
            using (var outputBits = LockedBitmap.CreateWriteOnly(output))
            {
                for (var y = 0; y < output.Height; y++)
                {
                    for (var x = 0; x < output.Width; x++)
                    {
                        textureBits.GetPixel(x, y, out var tr, out var tg, out var tb, out var ta);
                        overlayBits.GetPixel(x, y, out var r, out var g, out var b, out _);
                        var brightness = Math.Max(tr, Math.Max(tg, tb));
                        outputBits[x, y] = (r | g | b) == 0
                            ? Color.FromArgb(ta, tr, tg, tb)
                            : Color.FromArgb(255, r * brightness / 255, g * brightness / 255, b * brightness / 255);
                    }
                }
            }
        }
    }

    // Colours the pixels whose reference (BSE) value is in either range; the filter tile elsewhere.
    public class RangeFilterShader
    {
        public RangeFilterShader(Size tileSize)
        {
        }

        public void Run(Bitmap filterTile, Bitmap referenceTile, Tuple<int, int> range1, Tuple<int, int> range2,
            System.Windows.Media.Color range1Color, System.Windows.Media.Color range2Color, Bitmap output)
        {
            var colour1 = Color.FromArgb(range1Color.A, range1Color.R, range1Color.G, range1Color.B);
            var colour2 = Color.FromArgb(range2Color.A, range2Color.R, range2Color.G, range2Color.B);
            using (var filterBits = LockedBitmap.CreateReadonly(filterTile))
            using (var referenceBits = LockedBitmap.CreateReadonly(referenceTile))
            using (var outputBits = LockedBitmap.CreateWriteOnly(output))
            {
                for (var y = 0; y < output.Height; y++)
                {
                    for (var x = 0; x < output.Width; x++)
                    {
                        referenceBits.GetPixel(x, y, out _, out var value, out _, out _);
                        filterBits.GetPixel(x, y, out var r, out var g, out var b, out var a);
                        outputBits[x, y] = In(range1, value) && colour1.A > 0 ? colour1
                            : In(range2, value) && colour2.A > 0 ? colour2
                            : Color.FromArgb(a, r, g, b);
                    }
                }
            }
        }

        private static bool In(Tuple<int, int> range, int value) => value >= range.Item1 && value < range.Item2;
    }
}
