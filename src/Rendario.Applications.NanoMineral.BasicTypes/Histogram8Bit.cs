namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>The 256-bin histogram of the grey values of a pyramid region.</summary>
    public class Histogram8Bit : IntegralHistogram8Bit
    {
        /// <summary>A BSE histogram of count pixels, all white (255).</summary>
        public static Histogram8Bit CreateAllWhiteBse(int count)
        {
            var histogram = new Histogram8Bit();
            histogram.Counts[255] = count;
            return histogram;
        }
    }
}
