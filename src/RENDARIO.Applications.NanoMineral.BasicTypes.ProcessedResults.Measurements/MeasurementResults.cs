/*
 * Wraps a measurement's processed results behind an interface, storing the given object and
 * handing it back.
 */
namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    public interface IMeasurementResults
    {
        IProcessedResults ProcessedImages { get; }
    }

    public class MeasurementResults : IMeasurementResults
    {
        public MeasurementResults(IProcessedResults processedImages)
        {
            ProcessedImages = processedImages;
        }

        public IProcessedResults ProcessedImages { get; }
    }
}
