using System;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>The calibration of an EDS x-ray detector.</summary>
    public interface IEdsSystemCalibration
    {
        ISemConfiguration SemConfiguration { get; }
    }

    /// <summary>Converts a legacy QEMSCAN system configuration into an EDS calibration and its SEM configuration.</summary>
    public interface ISystemLegacyConfigurationConverter
    {
        Tuple<IEdsSystemCalibration, ISemConfiguration> ConvertLegacyQemscanXrayCalibration(ISystemLegacyConfiguration legacyCalibration, ISemConfiguration semConfiguration);
    }
}
