/*
 * Builds heat maps, which are 256-entry tables mapping an 8-bit value to a colour. The stretching
 * variants remap each value from a thresholded histogram in one of three ways: linear
 * normalisation between the lowest and highest occupied values, histogram equalisation, or the
 * average of the two. The result is clamped to 0–255 and drawn as grey. The "AsMeasured" variants
 * ignore the histogram's thresholds but still skip value 0. The last two public methods recolour
 * an existing map through its luminance. Each table is filled once when it is built, so GetColour
 * is a plain array lookup afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoMineralModel
{
    public static class HeatMapFactory
    {
        private sealed class HeatMap : IHeatMap
        {
            private readonly Color[] _colours;

            public HeatMap(Func<byte, Color> colourOf, bool isGrayScale)
            {
                // All 256 colours are computed here; the stretch functions rescan the histogram
                // for every value, so construction is the costly step and lookups cost nothing.
                _colours = Enumerable.Range(0, 256).Select(v => colourOf((byte)v)).ToArray();
                IsGrayScale = isGrayScale;
            }

            public Color GetColour(byte value) => _colours[value];
            public bool IsGrayScale { get; }
        }

        public static IHeatMap GrayscaleHeatMap { get; } = new HeatMap(v => Color.FromArgb(255, v, v, v), true);

        public static IHeatMap CreatEqualisedFromHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => Equalised(histogram, true, v));

        public static IHeatMap CreateNormalisedFromHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => Normalised(histogram, true, v));

        public static IHeatMap CreateNormalisedEqualisedHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => (Normalised(histogram, true, v) + Equalised(histogram, true, v)) / 2);

        public static IHeatMap CreateAsMeasuredNormalisedHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => Normalised(histogram, false, v));

        public static IHeatMap CreateAsMeasuredEqualisedHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => Equalised(histogram, false, v));

        public static IHeatMap CreateAsMeasuredNormalisedEqualisedHistogram(ThresholdedHistogram histogram) =>
            Stretching(v => (Normalised(histogram, false, v) + Equalised(histogram, false, v)) / 2);

        public static IHeatMap ApplyHeatMapToHeatMapLuminance(IHeatMap luminanceSource, IHeatMap heatMap)
        {
            // This is a reference comparison with the shared grey map. Its luminance of v is v
            // itself, because the weights sum to 1, so composing would change nothing and the heat
            // map is returned as is.
            if (luminanceSource == GrayscaleHeatMap)
            {
                return heatMap;
            }
            // Value v is mapped through the luminance of the source map's colour and then looked
            // up in heatMap; the result keeps heatMap's grayscale flag.
            return new HeatMap(v => heatMap.GetColour(Luminance(luminanceSource.GetColour(v))), heatMap.IsGrayScale);
        }

        public static IHeatMap ApplyColourToGrayScaleHeatmap(IHeatMap heatMap, Color colour)
        {
            return new HeatMap(v =>
            {
                var luminance = Luminance(heatMap.GetColour(v));
                // Each channel of colour is scaled by luminance/255 with integer division after
                // the multiply, so R 200 at luminance 128 gives 25600/255 = 100; alpha comes from
                // colour unchanged.
                return Color.FromArgb(colour.A, colour.R * luminance / 255, colour.G * luminance / 255, colour.B * luminance / 255);
            }, false);
        }

        /// <summary>
        /// The weights sum to 1, so a grey colour keeps its value, and the rounded result stays
        /// within 0–255.
        /// </summary>
        private static byte Luminance(Color colour) => (byte)Math.Round(0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B);

        private static IHeatMap Stretching(Func<byte, int> stretched) =>
            new HeatMap(v =>
            {
                // Clamping is needed because values outside the counted range go past the ends:
                // counted 50..200 with value 20 gives 255·(−30)/150 = −51, which becomes 0.
                var s = (byte)Math.Max(0, Math.Min(255, stretched(v)));
                return Color.FromArgb(255, s, s, s);
            }, true);

        /// <summary>
        /// Value 0 is never counted; in thresholded mode a value also has to lie within
        /// LowerThreshold..UpperThreshold, both ends included.
        /// </summary>
        private static bool Counted(ThresholdedHistogram histogram, bool thresholded, int value) =>
            value > 0 && (!thresholded || value >= histogram.LowerThreshold && value <= histogram.UpperThreshold);

        private static int Normalised(ThresholdedHistogram histogram, bool thresholded, byte value)
        {
            var counted = Enumerable.Range(0, 256).Where(v => Counted(histogram, thresholded, v) && histogram.Histogram.Counts[v] > 0).ToList();
            // With no occupied counted value, or only one, there is no span to stretch over, so
            // the value is returned unchanged.
            if (counted.Count == 0 || counted.First() == counted.Last())
            {
                return value;
            }
            // Example with occupied values 50..200: value 125 gives 255·75/150 = 127.5, which
            // Math.Round's to-even rule makes 128.
            return (int)Math.Round(255.0 * (value - counted.First()) / (counted.Last() - counted.First()));
        }

        private static int Equalised(ThresholdedHistogram histogram, bool thresholded, byte value)
        {
            var counts = histogram.Histogram.Counts;
            long total = 0, below = 0;
            for (var v = 0; v < 256; v++)
            {
                if (!Counted(histogram, thresholded, v))
                {
                    continue;
                }
                total += counts[v];
                if (v <= value)
                {
                    below += counts[v];
                }
            }
            // Returns the share of counted pixels at or below value, scaled to 255: 250 of 1000
            // gives 63.75, which becomes 64. When nothing is counted, the value is returned
            // unchanged.
            return total == 0 ? value : (int)Math.Round(255.0 * below / total);
        }
    }
}
