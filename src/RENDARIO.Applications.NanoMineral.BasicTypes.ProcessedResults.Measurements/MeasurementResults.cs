namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    /// <summary>The results of a measurement.</summary>
    public interface IMeasurementResults
    {
        global::RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResults ProcessedImages { get; }
    }

    public class MeasurementResults : IMeasurementResults
    {
        public MeasurementResults(global::RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResults processedImages)
        {
            ProcessedImages = processedImages;
        }

        public global::RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResults ProcessedImages { get; }
    }
}
