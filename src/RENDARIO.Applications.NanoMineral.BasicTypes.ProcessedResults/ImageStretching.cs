/*
 * Choices for stretching a texture layer's grey values for display, with None leaving them
 * unchanged.
 */
namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults
{
    public enum ImageStretching
    {
        None,
        HistogramEqualisation,
        Normalised,
        NormalisedEquilised,
        AbsoluteNormalised,
        AbsoluteEqualised,
        AbsoluteNormalisedEqualised,
    }
}
