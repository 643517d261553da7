/*
 * Builds a byte histogram whose whole count sits in the top bin, 255, as for an entirely white
 * image.
 */
namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class Histogram8Bit : IntegralHistogram8Bit
    {
        public static Histogram8Bit CreateAllWhiteBse(int count)
        {
            var histogram = new Histogram8Bit();
            histogram.Counts[255] = count;
            return histogram;
        }
    }
}
