/*
 * Immutable SEM setup of type, X-ray detector and beam voltage in kV, with a test that decides
 * whether two setups match.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    public interface ISemConfiguration
    {
        double BeamVoltageKV { get; }
        string SemType { get; }
        string XrayDetector { get; }
        bool IsIdenticalTo(ISemConfiguration other);
    }

    public class SystemConfiguration : ISemConfiguration
    {
        public SystemConfiguration(string semType, string xrayDetector, double beamVoltageKV)
        {
            SemType = semType;
            XrayDetector = xrayDetector;
            BeamVoltageKV = beamVoltageKV;
        }

        public double BeamVoltageKV { get; }
        public string SemType { get; }
        public string XrayDetector { get; }

        public bool IsIdenticalTo(ISemConfiguration other)
        {
            // Names match ignoring case and voltages within 0.001 kV, so 15.0 and 15.0005 match
            // while 15.0 and 15.01 do not; a null other gives false.
            return other != null && string.Equals(SemType, other.SemType, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(XrayDetector, other.XrayDetector, StringComparison.OrdinalIgnoreCase)
                                 && Math.Abs(BeamVoltageKV - other.BeamVoltageKV) < 0.001;
        }

        /// <summary>
        /// For example "type / detector / 15 kV".
        /// </summary>
        public override string ToString() => $"{SemType} / {XrayDetector} / {BeamVoltageKV} kV";
    }
}
