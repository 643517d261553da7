/*
 * Three 256-bin histogram types: one filled from floats, one counted by byte, and a wrapper that
 * attaches lower and upper byte thresholds to a histogram. The float histogram can be seeded by
 * copying an integral one's counts.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class Histogram
    {
        public Histogram()
        {
        }

        public Histogram(IntegralHistogram8Bit histogram)
        {
            Array.Copy(histogram.Counts, Counts, Counts.Length);
        }

        public long[] Counts { get; } = new long[256];

        public void AddOne(float value)
        {
            // The value is clamped to 0..255, then rounded. Example: -3 goes to bin 0, 300 to bin
            // 255, and 12.5 to bin 12, since Math.Round rounds halves to even.
            Counts[(int)Math.Round(Math.Min(255f, Math.Max(0f, value)))]++;
        }
    }

    public class IntegralHistogram8Bit
    {
        public long[] Counts { get; } = new long[256];

        public void Increment(byte value)
        {
            Counts[value]++;
        }
    }

    public class ThresholdedHistogram
    {
        public ThresholdedHistogram(Histogram histogram, byte lowerThreshold, byte upperThreshold)
        {
            Histogram = histogram;
            LowerThreshold = lowerThreshold;
            UpperThreshold = upperThreshold;
        }

        public Histogram Histogram { get; }
        public byte LowerThreshold { get; }
        public byte UpperThreshold { get; }
    }
}
