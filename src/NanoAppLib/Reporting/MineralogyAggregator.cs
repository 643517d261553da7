/*
 * Gathers mineralogy results for several projects into one report per project. Projects are set up
 * in parallel: each gets its measurement database migrated, its recipe loaded into a fresh mineral
 * database, and background tasks queued for the whole-measurement totals and for each region of
 * interest. Once every queued task has finished, the results that completed are grouped by project
 * and ordered by region number into a calculation set collection. Load failures lower the out flag
 * instead of escaping as exceptions.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Nano.Report.Query.Common.ReportingTypes;
using NanoMineralModel.Reporting;
using NanoMineralModel.Reporting.ExcelExport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MineralDatabase = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabase;

namespace NanoAppLib.Reporting
{
    public class MineralogyAggregator
    {
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly MineralogyCalculationRunner _calculationRunner;
        private readonly Func<IXrayIO> _xrayIoFactory;
        private readonly IFileSystem _fileSystem;

        public MineralogyAggregator(IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory, IXRayDbContextFactoryFactory dbContextFactoryFactory, MineralogyCalculationRunner calculationRunner, Func<IXrayIO> xrayIoFactory, IFileSystem fileSystem)
        {
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _calculationRunner = calculationRunner;
            _xrayIoFactory = xrayIoFactory;
            _fileSystem = fileSystem;
        }

        public List<ProjectReport> RetrieveAllMineralogyResults(IEnumerable<ProjectInfo> projectsToExport,
            MineralDatabaseHierarchy.ReportingLevel hierarchyLevel, IElementalDeportmentFactory deportmentFactory,
            int numHistogramBins, SecondaryListId liberationSecondaryListId, out bool allProjectsLoadedSuccessfully,
            Action<int> busyProgress, string sumSpectrumFileExtension, ExportSizeDistributionMetric sizeDistribution)
        {
            // Written from several parallel iterations, but it only ever goes from false to true,
            // so the order of those writes does not change the outcome.
            var projectLoadFailed = false;
            // Keyed by project, region number and that project's mineral database. The database
            // rides in the key so the grouping step can hand it to the report. A concurrent
            // dictionary is needed because parallel iterations add to it at the same time.
            var pendingProcessingTasks =
                new ConcurrentDictionary<Tuple<ProjectInfo, int, IMineralDatabase>, Task<CalculationSet>>();
            Parallel.ForEach(projectsToExport, project =>
            {
                try
                {
                    // Each project gets its own database, which its totals task and all of its
                    // region tasks share.
                    IMineralDatabase mineralDatabase = new MineralDatabase();
                    var dbContextFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(project.DataSource.DataFolder, null);
                    dbContextFactory.MigrateToLatest();

                    project.DataSource.Initialize();

                    List<int> regionsOfInterestToDisplay;
                    using (var dbContext =
                        dbContextFactory.Connect(DbConnectMode.ReadOnly))
                    {
                        _mineralReferenceDataLoaderFactory.CreateFromResultsDatabase()
                            .LoadRecipeAndComputeVariations(dbContext, project.RecipeId, project.SemConfiguration)
                            .UpdateMineralDatabase(mineralDatabase);
                        // The entire-measurement region is already covered by the totals task
                        // below, and the classified region is also left out, so only the remaining
                        // regions get load tasks.
                        var regionsOfInterest = dbContext.RegionsOfInterest.Select(roi => roi.RoiNumber)
                            .Where(roi => roi != RegionOfInterest.EntireMeasurementRoiCode &&
                                          roi != RegionOfInterest.ClassifiedRoiCode);
                        regionsOfInterestToDisplay = regionsOfInterest.ToList();
                    }

                    // The task is queued here but not awaited, so calculation runs alongside the
                    // setup of other projects; all waiting happens after the parallel loop.
                    var processingTask = Task.Run(() =>
                        _calculationRunner.StartCalculatingTotals(mineralDatabase, project.DataSource, deportmentFactory,
                            _xrayIoFactory, _fileSystem, sumSpectrumFileExtension, numHistogramBins, liberationSecondaryListId, sizeDistribution));
                    pendingProcessingTasks.AddOrUpdate(
                        Tuple.Create(project, RegionOfInterest.EntireMeasurementRoiCode, mineralDatabase),
                        processingTask, (a, b) => processingTask);
                    foreach (var roi in regionsOfInterestToDisplay)
                    {
                        var loadRoiTask = Task.Run(() =>
                            _calculationRunner.LoadRoiFromDatabase(roi, null, mineralDatabase, project.DataSource));
                        pendingProcessingTasks.AddOrUpdate(Tuple.Create(project, roi, mineralDatabase), loadRoiTask,
                            (a, b) => loadRoiTask);
                    }
                }
                catch (Exception)
                {
                    projectLoadFailed = true;
                }
            });
            allProjectsLoadedSuccessfully = !projectLoadFailed;
            try
            {
                var runningTasks = pendingProcessingTasks.Values.ToArray();
                // WaitAll waits for every task even when some fault, then throws an
                // AggregateException; faulted tasks are dropped by the status filter below.
                Task.WaitAll(runningTasks);
            }
            catch (AggregateException)
            {
                allProjectsLoadedSuccessfully = false;
            }
            // Progress is reported in two steps: 50 once all calculations have finished, and 100
            // once the reports are built.
            busyProgress(50);

            // Only tasks that ran to completion count, so a project whose tasks all faulted gets
            // no report at all.
            var result = pendingProcessingTasks.Where(task => task.Value.Status == TaskStatus.RanToCompletion)
                .GroupBy(p => p.Key.Item1).Select(p =>
                {
                    var mineralDatabase = p.First().Key.Item3;
                    var calculationSets = new CalculationSetCollection(hierarchyLevel);
                    // Region numbers set the order of the calculation sets, and the totals entry
                    // is placed wherever its code sorts among them.
                    foreach (var calculationSet in p.OrderBy(o => o.Key.Item2))
        {
                        // A completed task can still return null, and that entry is skipped.
                        if (calculationSet.Value.Result != null)
                            calculationSets.AddCalculationSet(calculationSet.Value.Result);
                    }
                    return new ProjectReport(mineralDatabase, p.Key, calculationSets);
                }).ToList();
            busyProgress(100);

            return result;
        }
    }
}
