/*
 * Declares a read-only view that pairs a measured point with its pixel classification, and an
 * immutable pair of an atomic number and a concentration; neither type does more than hold its
 * values.
 */
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IClassifiedPoint
    {
        MeasuredPoint MeasuredPoint { get; }
        PixelClassification Classification { get; }
    }

    public class ElementConcentration
    {
        public ElementConcentration(int atomicNumber, double concentration)
        {
            AtomicNumber = atomicNumber;
            Concentration = concentration;
        }

        public int AtomicNumber { get; }
        public double Concentration { get; }
    }
}
