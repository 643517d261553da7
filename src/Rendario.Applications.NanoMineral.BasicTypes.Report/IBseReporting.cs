/*
 * BSE reporting exposes background and porosity thresholds, each with a current value and a
 * changed flag, plus a histogram.
 */
namespace Rendario.Applications.NanoMineral.BasicTypes.Report
{
    public interface IBseReporting
    {
        IBseThreshold BackgroundThreshold { get; }
        IBseThreshold PorosityThreshold { get; }
        Histogram Histogram { get; }
    }

    public interface IBseThreshold
    {
        bool Changed { get; }
        int CurrentValue { get; }
    }
}
