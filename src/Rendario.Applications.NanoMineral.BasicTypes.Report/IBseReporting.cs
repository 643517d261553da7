namespace Rendario.Applications.NanoMineral.BasicTypes.Report
{
    /// <summary>The BSE reporting state: background and porosity thresholds and the BSE histogram.</summary>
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
