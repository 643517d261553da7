// Stand-in for the product's PyramidRenderer multi-channel blender: an additive colour blend of grey layers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.Utils;

namespace PyramidRenderer.Various
{
    public class ChannelParameters
    {
        public bool IsVisible { get; set; }
        public bool IsAdditive { get; set; }
        public Color Color { get; set; }
        public bool ZeroIsTransparent { get; set; }
    }

    public class ImageToBlend
    {
        public ImageToBlend(Bitmap image, int pixelDepth, ChannelParameters channelParameters)
        {
            Image = image;
            ChannelParameters = channelParameters;
        }

        public Bitmap Image { get; }
        public ChannelParameters ChannelParameters { get; }
    }

    public interface IMultiChannelCorrelatorEx
    {
        void Run(IEnumerable<ImageToBlend> imagesToBlend, Bitmap output);
    }

    public class MultiChannelCorrelatorEx : IMultiChannelCorrelatorEx
    {
        private readonly MultiChannelCorrelator _correlator;

        public MultiChannelCorrelatorEx(MultiChannelCorrelator correlator)
        {
            _correlator = correlator;
        }

        public void Run(IEnumerable<ImageToBlend> imagesToBlend, Bitmap output) => _correlator.Run(imagesToBlend, output);
    }

    // Each visible grey layer adds (or, when not additive, lays) its colour at its grey value; a pixel that no layer
    // lights stays transparent.
    public class MultiChannelCorrelator
    {
        public MultiChannelCorrelator(Size tileSize, bool flag1, bool flag2)
        {
        }

        public void Run(IEnumerable<ImageToBlend> imagesToBlend, Bitmap output)
        {
            var visible = imagesToBlend.Where(i => i.ChannelParameters.IsVisible).ToList();
            var inputs = visible.Select(i => LockedBitmap.CreateReadonly(i.Image)).ToList();
            try
            {
                using (var outputBits = LockedBitmap.CreateWriteOnly(output))
                {
                    for (var y = 0; y < output.Height; y++)
                    {
                        for (var x = 0; x < output.Width; x++)
                        {
                            int r = 0, g = 0, b = 0;
                            var lit = false;
                            for (var i = 0; i < inputs.Count; i++)
                            {
                                inputs[i].GetPixel(x, y, out _, out var value, out _, out _);
                                var channel = visible[i].ChannelParameters;
                                if (value == 0 && channel.ZeroIsTransparent)
                                {
                                    continue;
                                }
                                if (!channel.IsAdditive)
                                {
                                    r = g = b = 0;
                                }
                                r += channel.Color.R * value / 255;
                                g += channel.Color.G * value / 255;
                                b += channel.Color.B * value / 255;
                                lit = true;
                            }
                            outputBits[x, y] = lit ? Color.FromArgb(255, Math.Min(255, r), Math.Min(255, g), Math.Min(255, b)) : Color.Transparent;
                        }
                    }
                }
            }
            finally
            {
                inputs.ForEach(i => i.Dispose());
            }
        }
    }
}
