/*
 * Converts a legacy QEMSCAN X-ray calibration into an EDS system calibration by giving reference
 * spectra to a spectral analysis engine. Spectra are first sought in the mineral reference
 * database for four required elements under an identical SEM configuration. If none are found,
 * spectra are loaded from .ems element-standard files under the common application data folder. In
 * that case the configuration returned with the calibration is replaced by a fixed one that keeps
 * the original beam voltage. Null is returned only when the database has none and the standards
 * folder does not exist.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Utils;
using Nano.Data.Import.Qemscan;
using Nano.Utils.Common.QSUtils;
using QemScan.Measurement.XraySpectrumAnalysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NanoAppLib.Classification.QemScan
{
    public class LegacyQemscanCalibrationConverter : ISystemLegacyConfigurationConverter
    {
        private readonly IMineralReferenceDbContextFactory _mreDbContextFactory;
        private readonly bool _isRunningOnRendarioSystem = ThermofisherDomain.IsThermofisherDomain;
        private readonly IFileSystem _fileSystem;

        public LegacyQemscanCalibrationConverter(IMineralReferenceDbContextFactory mreDbContextFactory, IFileSystem fileSystem)
        {
            _mreDbContextFactory = mreDbContextFactory;
            _fileSystem = fileSystem;
        }

        public Tuple<IEdsSystemCalibration, ISemConfiguration> ConvertLegacyQemscanXrayCalibration(ISystemLegacyConfiguration legacyCalibration,
                                                                   ISemConfiguration semConfiguration)
        {
            using (var calibrationEngine = new SpectralAnalysisEngine())
            {
                var referenceSpectra = FetchSpectraFromDatabase(semConfiguration);

                // The database lookup ends in ToDictionary and so yields an empty dictionary
                // rather than null. The fallback runs only when nothing matched; a partial set,
                // for example three of the four required elements, is used as it is.
                if (referenceSpectra == null || !referenceSpectra.Any())
                {
                    var qemscanInfo = TryFetchSpectraFromQemscanIfInstalled(semConfiguration);
                    referenceSpectra = qemscanInfo.Item1;
                    var newConfig = qemscanInfo.Item2;
                    // A null dictionary comes only from a missing standards folder; an existing
                    // folder with no matching files gives an empty dictionary that still goes on
                    // to calibration.
                    if (referenceSpectra == null)
                    {
                        return null;
                    }
                    semConfiguration = newConfig;
                }

                calibrationEngine.SetReferencesForConfiguration(semConfiguration, referenceSpectra);
                calibrationEngine.CalibrateEnergyResolutionLegacy(legacyCalibration);

                return Tuple.Create(calibrationEngine.EdsXrayDetectorCalibration, semConfiguration);

            }
        }

        /// <summary>
        /// Beam voltage is rounded to whole kilovolts with default midpoint handling, so 19.6
        /// becomes 20 and 20.5 also becomes 20. Every .ems file whose name resolves to a
        /// periodic-table element is loaded and keyed by atomic number, not just the four required
        /// elements.
        /// </summary>
        private Tuple<Dictionary<int, ISpectrumForClassification<long>>, ISemConfiguration> TryFetchSpectraFromQemscanIfInstalled(ISemConfiguration semConfiguration)
        {
            var folder = GetQemscanElementStandardPath((int)Math.Round(semConfiguration.BeamVoltageKV, 0), semConfiguration.SemType, semConfiguration.XrayDetector);

            if (folder == null)
            {
                return Tuple.Create<Dictionary<int, ISpectrumForClassification<long>>, ISemConfiguration>(null, null);
            }

            var result = _fileSystem.EnumerateFiles(folder, "*.ems", SearchOption.TopDirectoryOnly)
                                  .ToList()
                                  .Select(Path.GetFileNameWithoutExtension)
                                  .ToList()
                                  .Where(filename => QSPeriodicTable.GetElement(filename) != null)
                                  .Select(filename => new { AtomicNumber = QSPeriodicTable.GetElement(filename).AtomicNumber, Filename = filename })
                                  .ToList()
                                  .ToDictionary(s => s.AtomicNumber, s => (ISpectrumForClassification<long>)EmsSpectrum.LoadFromFile(Path.Combine(folder, s.Filename + ".ems"), true));

            var updatedSemConfig = BuildNewSemConfigurationFromExisting(semConfiguration);

            return Tuple.Create(result, updatedSemConfig);
        }

        /// <summary>
        /// Only the beam voltage is carried over from the input; the SEM and detector names are
        /// fixed strings, so any other settings of the incoming configuration are dropped.
        /// </summary>
        private ISemConfiguration BuildNewSemConfigurationFromExisting(ISemConfiguration semConfiguration)
        {
            var sem = "Quanta";
            var detector = "XFlash 5030";
            var beamVoltage = semConfiguration.BeamVoltageKV;
            return new SystemConfiguration(sem, detector, beamVoltage);

        }

        /// <summary>
        /// Built once per process from the common application data folder, with backslash
        /// separators throughout.
        /// </summary>
        private static readonly string TemplateDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QEMSCAN\\standards\\";

        /// <summary>
        /// semModel is overwritten, so the path always uses the "default" subfolder whatever SEM
        /// type is passed. For example, 20 kV and detector D give standards\20kV\default\D under
        /// the template path. Returns null when that folder does not exist.
        /// </summary>
        private string GetQemscanElementStandardPath(int beamVoltageKv, string semModel, string xrayDetectorModel)
        {
            semModel = "default";
            var folder = TemplateDataPath + beamVoltageKv.ToString() + "kV\\" + semModel + "\\" + xrayDetectorModel;

            if (_fileSystem.DirectoryExists(folder))
            {
                return folder;
            }
            return null;
        }

        private static int COPPER = 29;
        private static int SILICON = 14;
        private static int OXYGEN = 8;
        private static int MANGANESE = 25;

        /// <summary>
        /// Only spectra for these four atomic numbers are taken from the database.
        /// </summary>
        private static readonly HashSet<int> RequiredAtomicNumbers = new HashSet<int>
        {
            COPPER, SILICON, MANGANESE, OXYGEN
        };

        /// <summary>
        /// The atomic-number filter is applied in the query; ToList then loads those rows so that
        /// IsIdenticalTo runs in memory. If two matching rows share an atomic number, ToDictionary
        /// throws.
        /// </summary>
        private Dictionary<int, ISpectrumForClassification<long>> FetchSpectraFromDatabase(ISemConfiguration semConfiguration)
        {
            using (var dbContext = _mreDbContextFactory.Connect())
            {
                //Fetch all required Spectra
                return dbContext.ElementReferenceSpectra
                                .Where(el => RequiredAtomicNumbers.Contains(el.AtomicNumber))
                                .ToList()
                                .Where(el => el.SystemConfig.IsIdenticalTo(semConfiguration))
                                .ToDictionary(el => el.AtomicNumber, el => el.SpectrumForClassification);
            }
        }
    }
}
