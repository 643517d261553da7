/*
 * Declares a calibration that exposes an ISemConfiguration, and a converter that turns a legacy
 * system configuration plus an ISemConfiguration into a calibration paired with an
 * ISemConfiguration.
 */
using System;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IEdsSystemCalibration
    {
        ISemConfiguration SemConfiguration { get; }
    }

    public interface ISystemLegacyConfigurationConverter
    {
        Tuple<IEdsSystemCalibration, ISemConfiguration> ConvertLegacyQemscanXrayCalibration(ISystemLegacyConfiguration legacyCalibration, ISemConfiguration semConfiguration);
    }
}
