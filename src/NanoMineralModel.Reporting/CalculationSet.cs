/*
 * Holds the results of one calculation over a measurement or over one of its regions of interest.
 * It collects such results under a mineral hierarchy reporting level and records named fiducial
 * points of tile sets. Every calculation set carries modal mineralogy, the mineral database,
 * elemental deportment and ROI identity. Only the whole-sample constructor also supplies the
 * deferred particle, grain and liberation loaders, fiducial data, measurement summary and size
 * metric.
 */
using System.Collections.Generic;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.Reporting.ExcelExport;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.Report;

namespace NanoMineralModel.Reporting
{
    public class CalculationSet
    {
        /// <summary>
        /// Chains to the ROI constructor with no ROI name, the entire-measurement ROI code and
        /// IsComplete set, then fills the whole-sample members. isWholeSample is stored as given,
        /// independent of the ROI code.
        /// </summary>
        public CalculationSet(IBulkMineralResult bulkMineralArea, IMineralDatabase mineralDatabase, Dictionary<QSElement, ElementalDeportment> elementalDeportment,
            IDeferredDatabaseParticleLoader particleLoader, IDeferredDatabaseGrainLoader grainLoader, IDeferredDatabaseLockingAndLiberationLoader lockingAndLiberationLoader,
            List<FiducialData> fiducialData, MeasurementSummary measurementSummary, bool isWholeSample, ExportSizeDistributionMetric sizeDistribution)
            : this(bulkMineralArea, mineralDatabase, elementalDeportment, null, RegionOfInterest.EntireMeasurementRoiCode, true)
        {
            ParticleLoader = particleLoader;
            GrainLoader = grainLoader;
            LockingAndLiberationLoader = lockingAndLiberationLoader;
            FiducialData = fiducialData;
            MeasurementSummary = measurementSummary;
            IsWholeSample = isWholeSample;
            SizeDistribution = sizeDistribution;
        }

        /// <summary>
        /// Leaves every whole-sample member unset: the loaders, fiducial data and summary are null,
        /// IsWholeSample is false, and SizeDistribution is EquivalentCircleDiameter, the enum's
        /// zero value.
        /// </summary>
        public CalculationSet(IBulkMineralResult modalMineralogy, IMineralDatabase mineralDatabase, Dictionary<QSElement, ElementalDeportment> elementalDeportment,
            string roiName, int roiNumber, bool isComplete)
        {
            ModalArea = modalMineralogy;
            MineralDatabase = mineralDatabase;
            ElementalDeportment = elementalDeportment;
            RoiName = roiName;
            RoiNumber = roiNumber;
            IsComplete = isComplete;
        }

        public IBulkMineralResult ModalArea { get; }
        public IMineralDatabase MineralDatabase { get; }
        /// <summary>
        /// Null when deportment was not requested, as MineralogyLoader leaves it when
        /// includeDeportment is false.
        /// </summary>
        public Dictionary<QSElement, ElementalDeportment> ElementalDeportment { get; }
        public string RoiName { get; }
        public int RoiNumber { get; }
        public bool IsComplete { get; }
        public IDeferredDatabaseParticleLoader ParticleLoader { get; }
        public IDeferredDatabaseGrainLoader GrainLoader { get; }
        public IDeferredDatabaseLockingAndLiberationLoader LockingAndLiberationLoader { get; }
        public List<FiducialData> FiducialData { get; }
        public MeasurementSummary MeasurementSummary { get; }
        public bool IsWholeSample { get; }
        public ExportSizeDistributionMetric SizeDistribution { get; }
    }

    public class CalculationSetCollection
    {
        /// <summary>
        /// Sets are kept in the order they were added, and duplicates are not checked.
        /// </summary>
        private readonly List<CalculationSet> _calculationSets = new List<CalculationSet>();

        public CalculationSetCollection(MineralDatabaseHierarchy.ReportingLevel hierarchyLevel)
        {
            HierarchyLevel = hierarchyLevel;
        }

        public MineralDatabaseHierarchy.ReportingLevel HierarchyLevel { get; }
        /// <summary>
        /// Exposes the live list, so sets added later also appear through a reference obtained
        /// earlier.
        /// </summary>
        public IReadOnlyList<CalculationSet> CalculationSets => _calculationSets;

        public void AddCalculationSet(CalculationSet calculationSet)
        {
            _calculationSets.Add(calculationSet);
        }
    }

    public class FiducialData
    {
        public FiducialData(string tileSetName, string name, double x, double y)
        {
            TileSetName = tileSetName;
            Name = name;
            X = x;
            Y = y;
        }

        public string TileSetName { get; }
        public string Name { get; }
        public double X { get; }
        public double Y { get; }
    }
}
