namespace Nano.Data.Import.Qemscan
{
    /// <summary>The x-ray calibration of a legacy QEMSCAN system: channel energies and the detector's resolution.</summary>
    public interface ISystemLegacyConfiguration
    {
        double EnergyOffsetEv { get; }
        double EnergyGainEvPerChannel { get; }
        double ResolutionMnKaEv { get; }
    }
}
