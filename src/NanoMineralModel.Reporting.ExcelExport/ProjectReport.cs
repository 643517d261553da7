/*
 * Groups what a project export needs: the mineral database, the project's data source with its
 * recipe id and SEM configuration, and the calculation sets to report. It also defines the choice
 * of size metric used for size distributions.
 */
using NanoMineralModel.Reporting;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace NanoMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// EquivalentCircleDiameter has the value 0, so a metric that was never set reads as equivalent
    /// circle diameter.
    /// </summary>
    public enum ExportSizeDistributionMetric
    {
        EquivalentCircleDiameter,
        Area,
    }

    public class ProjectInfo
    {
        public ProjectInfo(IMeasurementDataSource dataSource, RecipeId recipeId, ISemConfiguration semConfiguration)
        {
            DataSource = dataSource;
            RecipeId = recipeId;
            SemConfiguration = semConfiguration;
        }

        public IMeasurementDataSource DataSource { get; }
        public RecipeId RecipeId { get; }
        public ISemConfiguration SemConfiguration { get; }
    }

    public class ProjectReport
    {
        public ProjectReport(IMineralDatabase mineralDatabase, ProjectInfo projectInfo, CalculationSetCollection calculationSets)
        {
            MineralDatabase = mineralDatabase;
            ProjectInfo = projectInfo;
            CalculationSets = calculationSets;
        }

        public IMineralDatabase MineralDatabase { get; }
        public ProjectInfo ProjectInfo { get; }
        public CalculationSetCollection CalculationSets { get; }
    }
}
