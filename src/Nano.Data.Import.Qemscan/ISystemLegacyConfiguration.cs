/*
 * Read-only values EnergyOffsetEv, EnergyGainEvPerChannel and ResolutionMnKaEv.
 */
namespace Nano.Data.Import.Qemscan
{
    public interface ISystemLegacyConfiguration
    {
        double EnergyOffsetEv { get; }
        double EnergyGainEvPerChannel { get; }
        double ResolutionMnKaEv { get; }
    }
}
