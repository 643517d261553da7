namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults
{
    /// <summary>How a texture layer's values are stretched before its heat map colours them.</summary>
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
