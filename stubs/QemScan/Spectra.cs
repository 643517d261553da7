// Stand-ins for the instrument's x-ray spectrum files and its EDS calibration engine: spectra are read in
// their plainest text form, one channel count a line, and the engine keeps what it is given as the calibration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nano.Data.Import.Qemscan;
using QemScan.Measurement.XraySpectrumAnalysis;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace QemScan.Measurement.XraySpectrumAnalysis
{
    public interface ISpectrumForClassification<T>
    {
        IReadOnlyList<T> Channels { get; }
    }

    public class SpectralAnalysisEngine : IDisposable
    {
        private ISemConfiguration _semConfiguration;
        private Dictionary<int, ISpectrumForClassification<long>> _referenceSpectra;

        public IEdsSystemCalibration EdsXrayDetectorCalibration { get; private set; }

        public void SetReferencesForConfiguration(ISemConfiguration semConfiguration, Dictionary<int, ISpectrumForClassification<long>> referenceSpectra)
        {
            _semConfiguration = semConfiguration;
            _referenceSpectra = referenceSpectra;
        }

        public void CalibrateEnergyResolutionLegacy(ISystemLegacyConfiguration legacyCalibration)
        {
            EdsXrayDetectorCalibration = new EdsSystemCalibration(_semConfiguration, _referenceSpectra, legacyCalibration.EnergyOffsetEv,
                legacyCalibration.EnergyGainEvPerChannel, legacyCalibration.ResolutionMnKaEv);
        }

        public void Dispose()
        {
        }
    }

    public class EdsSystemCalibration : IEdsSystemCalibration
    {
        public EdsSystemCalibration(ISemConfiguration semConfiguration, IReadOnlyDictionary<int, ISpectrumForClassification<long>> referenceSpectra,
            double energyOffsetEv, double energyGainEvPerChannel, double resolutionMnKaEv)
        {
            SemConfiguration = semConfiguration;
            ReferenceSpectra = referenceSpectra;
            EnergyOffsetEv = energyOffsetEv;
            EnergyGainEvPerChannel = energyGainEvPerChannel;
            ResolutionMnKaEv = resolutionMnKaEv;
        }

        public ISemConfiguration SemConfiguration { get; }
        public IReadOnlyDictionary<int, ISpectrumForClassification<long>> ReferenceSpectra { get; }
        public double EnergyOffsetEv { get; }
        public double EnergyGainEvPerChannel { get; }
        public double ResolutionMnKaEv { get; }
    }
}

namespace Nano.Data.Import.Qemscan
{
    public class EmsSpectrum : ISpectrumForClassification<long>
    {
        public EmsSpectrum(IReadOnlyList<long> channels)
        {
            Channels = channels;
        }

        public IReadOnlyList<long> Channels { get; }

        public static EmsSpectrum LoadFromFile(string path, bool flag)
        {
            return new EmsSpectrum(File.ReadLines(path.Replace('\\', Path.DirectorySeparatorChar))
                .Where(line => line.Trim().Length > 0).Select(long.Parse).ToList());
        }
    }
}
