/*
 * Runs mineralogy calculations for one measurement in two ways. StartCalculatingTotals loads
 * whole-sample results in parallel and blocks until every load ends. Per-ROI work is wrapped in
 * unstarted tasks kept in a dictionary keyed by ROI number. These tasks are started one at a time
 * on their own thread, and each task's continuations clear the running state and start the next.
 * Queue state, the running task and its cancellation source, and the ROI database writes are all
 * serialised on one lock object. Each ROI result is either loaded from stored records or computed
 * from pyramid images and then saved.
 */
using RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.MineralDatabase;
using NanoMineralModel.Reporting;
using NanoMineralModel.Reporting.ExcelExport;
using Nano.Utils.Common;
using Nano.Utils.Common.QSUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Report;

namespace NanoAppLib.Reporting
{
    public class MineralogyCalculationRunner
    {
        /// <summary>
        /// Pending ROI tasks, not yet started. Because they are keyed by ROI number, a second
        /// request for the same ROI overwrites the pending entry instead of adding another.
        /// </summary>
        private readonly Dictionary<int, Task<CalculationSet>> _calculationQueue = new Dictionary<int, Task<CalculationSet>>();
        /// <summary>
        /// Guards the queue and the three current-run fields. It is also held around the ROI
        /// database writes, so deletes, region setup and modal saves do not interleave.
        /// </summary>
        private readonly object _lockObj = new object();

        private readonly IUnclassifiedPyramidGenerationMigrationFactory _migrationFactory;
        private readonly IXRayDbContextFactoryFactory _xrayDbFactoryFactory;
        private readonly IMessageDisplayer _messageDisplayer;

        /// <summary>
        /// State of the single ROI task now running. It is set together in KickOffTheNextOne and
        /// cleared together in CleanUpRunningTask, and it is null when idle.
        /// </summary>
        private int? _currentRoiRunning;
        private CancellationTokenSource _currentCancellationTokenSource;
        private Task<CalculationSet> _currentTask;
        private readonly IElementalDeportmentFactory _elementalDeportmentFactory;
        private readonly IMineralogyLoader _mineralogyLoader;
        private Task _mineralogyCalculationLoaderTask;
        /// <summary>
        /// Replaced on every StartCalculatingTotals call. CancelCalculations cancels whichever
        /// source is current.
        /// </summary>
        private CancellationTokenSource _loaderCancellationSource;
        /// <summary>
        /// Used without a null check by the ROI path and by Done, so SetProgressUpdater must be
        /// called before any ROI work is queued.
        /// </summary>
        private IProgressDisplay _progressDisplay;

        public MineralogyCalculationRunner(
            IUnclassifiedPyramidGenerationMigrationFactory migrationFactory, 
            IXRayDbContextFactoryFactory xrayDbFactoryFactory,
            IDbReadWriteSynchroniser synchroniser,
            IElementalDeportmentFactory elementalDeportmentFactory,
            IMessageDisplayer messageDisplayer,
            IMineralogyLoader mineralogyLoader)
        {
            _migrationFactory = migrationFactory;
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _elementalDeportmentFactory = elementalDeportmentFactory;
            _messageDisplayer = messageDisplayer;
            _mineralogyLoader = mineralogyLoader;
        }

        public void SetProgressUpdater(IProgressDisplay progressDisplay)
        {
            _progressDisplay = progressDisplay;
        }

        /// <summary>
        /// Opens a context on a thread-pool thread, hands it to func and disposes it when func
        /// returns or throws. The token only stops the task if it is cancelled before the task
        /// starts.
        /// </summary>
        private static Task OpenContextAndLoadDataAsync(IXRayDbContextFactory factory, CancellationToken cancellationToken, Action<IXRayDbContext> func)
        {
            return Task.Run(() =>
            {
                using (var context = factory.Connect())
                {
                    func(context);
                }
            }, cancellationToken);
        }

        private static Task LoadDataAsync(CancellationToken cancellationToken, Action func)
        {
            return Task.Run(func, cancellationToken);
        }

        /// <summary>
        /// Despite the name, this blocks the caller until all six loads finish and then builds the
        /// set from the locals they filled. Any load that throws, or that is cancelled before it
        /// starts, makes Task.WaitAll throw an AggregateException instead of returning.
        /// </summary>
        public CalculationSet StartCalculatingTotals(IMineralDatabase database, IMeasurementDataSource measurementDataSource,
            IElementalDeportmentFactory elementalDeportmentFactory,
            Func<Rendario.Applications.NanoMineral.BasicTypes.QemScan.IXrayIO> xrayIoFactory,
            IFileSystem fileSystem,
            string sumSpectrumFileExtension,
            int numHistogramBins,
            Nano.Report.Query.Common.ReportingTypes.SecondaryListId liberationSecondaryListId,
            ExportSizeDistributionMetric sizeDistribution)
        {
            _loaderCancellationSource = new CancellationTokenSource();

            NanoMineralModel.SampleProperties.BulkMineralArea bulkModalMineralogy = null;
            Dictionary<QSElement, ElementalDeportment> elementalDeportment = null;
            IDeferredDatabaseParticleLoader particleLoader = null;
            IDeferredDatabaseGrainLoader grainLoader = null;

            // Only the fiducial task adds to this list, so there are no concurrent Adds.
            var fiducialData = new List<FiducialData>();

            var dbContextFactory = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder);
            var bulkMineralogyFactory = new BulkMIneralogyFactory(dbContextFactory, database, measurementDataSource.TileSetId, xrayIoFactory, fileSystem, sumSpectrumFileExtension);
            IDeferredDatabaseLockingAndLiberationLoader locking = new LockingAndLiberationLoader(dbContextFactory, measurementDataSource.TileSetId, numHistogramBins, liberationSecondaryListId);

            MeasurementSummary measurementSummary = null;

            // Each lambda writes a captured local. The locals are read only after WaitAll, which
            // waits for every task, so each value is complete by then.
            Task.WaitAll(new List<Task>
            {
                LoadDataAsync(_loaderCancellationSource.Token, () => bulkModalMineralogy = bulkMineralogyFactory.LoadBulkModalMineralogyFromDatabase()),
                LoadDataAsync(_loaderCancellationSource.Token, () => elementalDeportment = bulkMineralogyFactory.LoadBulkDeportmentFromDatabase(elementalDeportmentFactory, _loaderCancellationSource)),
                LoadDataAsync(_loaderCancellationSource.Token, () => particleLoader = bulkMineralogyFactory.LoadParticles(_loaderCancellationSource)),
                LoadDataAsync(_loaderCancellationSource.Token, () => grainLoader = bulkMineralogyFactory.LoadGrains(_loaderCancellationSource)),
                OpenContextAndLoadDataAsync(dbContextFactory, _loaderCancellationSource.Token, context =>
                {
                    // A fiducial whose tile set is not in the context is labelled "Unknown". A
                    // fiducial with a null X or Y throws on .Value, which fails the whole WaitAll.
                    foreach (var fiducial in context.Fiducials)
                    {
                        string tileSetName = "";

                        var tileSet = context.TileSets.FirstOrDefault(ts => ts.Id == fiducial.TileSetId);
                        if (tileSet == null)
                        {
                            tileSetName = "Unknown";
                        }
                        else
                        {
                            tileSetName = tileSet.Description;
                        }

                        fiducialData.Add(new FiducialData(tileSetName, fiducial.Name, fiducial.X.Value, fiducial.Y.Value));
                    }
                }),
                OpenContextAndLoadDataAsync(dbContextFactory, _loaderCancellationSource.Token, context =>
                {
                    measurementSummary = new MeasurementSummary(context);
                })
            }.ToArray());

            return new CalculationSet(bulkModalMineralogy, database, elementalDeportment, particleLoader, grainLoader, locking, fiducialData,measurementSummary, true, sizeDistribution);
        }

        /// <summary>
        /// Pending ROI tasks are dropped unstarted, and only the running one is signalled. The
        /// returned task lets callers await whatever is still running.
        /// </summary>
        public Task CancelCalculations()
        {
            lock (_lockObj)
            {
                // A finished loader is forgotten along with its source, so it is neither cancelled
                // nor returned below. When no loader task is set, the condition is false and
                // nothing is cleared.
                if (_mineralogyCalculationLoaderTask?.IsCompleted == true)
                {
                    _mineralogyCalculationLoaderTask = null;
                    _loaderCancellationSource = null;
                }

                _calculationQueue.Clear();

                if (_currentCancellationTokenSource != null)
                {
                    // The running ROI task polls this source between steps and returns null once
                    // it is cancelled.
                    _currentCancellationTokenSource.Cancel();
                }

                _loaderCancellationSource?.Cancel();

                // Falls back to a task that completes almost at once, so callers always get
                // something to await.
                return _mineralogyCalculationLoaderTask ?? _currentTask ?? (Task)Task.Run(() => true);
            }
        }

        /// <summary>
        /// The delete goes through the same queue under the ROI number. It therefore cancels a
        /// running calculation for that ROI and replaces any pending one, and its result is always
        /// null.
        /// </summary>
        public Task DeleteRoiIfExists(IMeasurementDataSource measurementDataSource, int roiNumber)
        {
            var task = new Task<CalculationSet>(() => 
            {
                lock (_lockObj)
                {
                    var contextFactory = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder);
                    var tileSetId = measurementDataSource.Guid();
                    using (var db = contextFactory.Connect(DbConnectMode.Force))
                    {
                        var tileSet = db.TileSets.Find(tileSetId);
                        if (tileSet != null)
                        {
                            // SingleOrDefault throws if two ROIs in the tile set share this
                            // number.
                            var roi = tileSet.RegionsOfInterest.SingleOrDefault(r => r.RoiNumber == roiNumber);
                            if (roi != null)
                            {
                                db.RegionsOfInterest.Remove(roi);
                                db.SaveChanges();
                            }
                        }
                    }
                }

                return null;
            });

            AddTaskToQueue(task, roiNumber);

            return task;
        }

        /// <summary>
        /// Makes the stored ROI record match the region. An unchanged rectangle leaves the record
        /// untouched, while a moved one is removed and a fresh record is added. Nothing happens if
        /// the tile set is not found.
        /// </summary>
        private void EnsureRoiIsAtRegion(IMeasurementDataSource measurementDataSource, int roiNumber, Rectangle region)
        {
            var contextFactory = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder);
            var tileSetId = measurementDataSource.Guid();
            using (var db = contextFactory.Connect(DbConnectMode.Force))
            {
                var tileSet = db.TileSets.Find(tileSetId);
                if (tileSet != null)
                {
                    var currentRoi = tileSet.RegionsOfInterest.SingleOrDefault(r => r.RoiNumber == roiNumber);
                    if (currentRoi != null)
                    {
                        // Returns early without saving, so the existing record and anything
                        // attached to it stay as they are.
                        if (currentRoi.Rectangle == region)
                        {
                            return;
                        }

                        db.RegionsOfInterest.Remove(currentRoi);
                    }

                    var roi = new RegionOfInterest(tileSetId, roiNumber, region);
                    tileSet.RegionsOfInterest.Add(roi);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Runs as the first continuation of every queued task, whether it completed, faulted or
        /// was cancelled. It reports ready only when nothing is left pending.
        /// </summary>
        private void CleanUpRunningTask()
        {
            lock (_lockObj)
            {
                _currentRoiRunning = null;
                _currentCancellationTokenSource = null;
                _currentTask = null;

                if (!_calculationQueue.Any())
                {
                    Done();
                }
            }
        }

        /// <summary>
        /// Starts a pending task only when none is running. The next task is whichever entry the
        /// dictionary enumerates first, which is not necessarily the oldest request.
        /// </summary>
        private void KickOffTheNextOne()
        {
            lock (_lockObj)
            {
                if (_currentTask != null)
                {
                    return;
                }

                if (!_calculationQueue.Any())
                {
                    return;
                }

                var next = _calculationQueue.First();
                _calculationQueue.Remove(next.Key);
                _currentRoiRunning = next.Key;
                _currentTask = next.Value;
                // Created before Start because the task body reads this field as its first step.
                _currentCancellationTokenSource = new CancellationTokenSource();
                // Each ROI task gets a dedicated thread rather than a thread-pool slot.
                next.Value.Start(new ThreadPerTaskScheduler());
            }
        }

        public Task<CalculationSet> StartCalculatingRoiAsync(IRegionOfInterestArea roi, IMeasurementResults data, IMineralDatabase database,
            IMeasurementDataSource measurementDataSource)
        {
            // The ROI's id serves as both the queue key and the stored ROI number.
            return StartCalculatingRegionAsync(roi.Id, roi.SelectedArea.ImageArea, data, database, measurementDataSource);
        }

        /// <summary>
        /// The cancel check and the ROI record update run under the lock. The long computation runs
        /// outside it, so cancelling and queueing stay responsive meanwhile.
        /// </summary>
        private Task<CalculationSet> StartCalculatingRegionAsync(int roiNumber, Rectangle region, IMeasurementResults data, IMineralDatabase database, IMeasurementDataSource measurementDataSource)
        {
            var task = new Task<CalculationSet>(() =>
            {
                lock (_lockObj)
                {
                    if (_currentCancellationTokenSource.IsCancellationRequested)
                    {
                        return null;
                    }

                    EnsureRoiIsAtRegion(measurementDataSource, roiNumber, region);
                }


                return ResultsForRoi(roiNumber, region, data, database, measurementDataSource);
            });

            AddTaskToQueue(task, roiNumber);

            return task;
        }

        /// <summary>
        /// Steps run in order: upgrade the pyramid data if required, set the progress state, try
        /// stored results, and otherwise compute and save. Cancellation is checked between the
        /// steps, and any cancel returns null.
        /// </summary>
        private CalculationSet ResultsForRoi(int roiNumber, Rectangle region, IMeasurementResults data, IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource)
        {
            _migrationFactory.Create(measurementDataSource, new PyramidDataPaths(data.ProcessedImages.FolderName)).UpgradeIfRequired(_messageDisplayer, _currentCancellationTokenSource);
            if (_currentCancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }

            SetupProgressBar();

            var existingCalculationSet = LoadRoiFromDatabase(roiNumber, region, mineralDatabase, measurementDataSource);

            if (_currentCancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }

            // Stored results take priority, so unchanged regions are not recomputed.
            if (existingCalculationSet != null)
            {
                return existingCalculationSet;
            }

            var calculationSet = RunCalculation(roiNumber, region, data, mineralDatabase, measurementDataSource);

            if (calculationSet != null)
            {
                SaveModalToDatabase(roiNumber, measurementDataSource, calculationSet, mineralDatabase);
            }

            if (_currentCancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }
            return calculationSet;
        }

        /// <summary>
        /// Delegates entirely to the mineralogy loader. The region is nullable here, unlike the
        /// internal callers that always pass one.
        /// </summary>
        public CalculationSet LoadRoiFromDatabase(int roiNumber, Rectangle? region, IMineralDatabase mineralDatabase,
            IMeasurementDataSource measurementDataSource)
        {
            return _mineralogyLoader.LoadIndividualMineralogyResults(measurementDataSource, roiNumber, region, mineralDatabase, true);
        }

        /// <summary>
        /// Picks a pyramid detail reduction from the size of the measured points, gathers mineral
        /// concentrations at that level, and turns the resulting area into weight-based deportment.
        /// </summary>
        private CalculationSet RunCalculation(int roiNumber, Rectangle region, IMeasurementResults data,
            IMineralDatabase mineralDatabase, IMeasurementDataSource measurementDataSource)
        {
            IBulkMineralResult modalMineralogy;
            var calculationSet = GetSynchronisedCalculationSet(mineralDatabase);

            int maxLength;

            using (var db =  _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect())
            {
                // Uses the larger side of the first two measured points. Max throws if the table
                // is empty, so at least one point must exist.
                maxLength = db.MeasuredPoints.Take(2).ToList().Max(p => Math.Max(p.RepresentedRegion.Width, p.RepresentedRegion.Height));
            }

            try
            {
                int maxPyramidDetailLevelReduction = 0;
                // This gives floor(log2(maxLength)). For example, maxLength 8 passes at 4, 2 and 1
                // and stops at 0.5, giving 3; maxLength 1 gives 0.
                while (maxLength / Math.Pow(2, maxPyramidDetailLevelReduction + 1) >= 1)
                {
                    maxPyramidDetailLevelReduction++;
                }

                ProcessMineralsFromRegion(region, maxPyramidDetailLevelReduction, calculationSet, data);
            }
            finally
            {
                lock (Thread.CurrentThread)
                {
                    // On cancellation the partially filled area is discarded as null.
                    modalMineralogy = _currentCancellationTokenSource.IsCancellationRequested ? null : calculationSet.BulkMineralArea;
                }
            }

            if (_currentCancellationTokenSource.IsCancellationRequested)
            {
                return null;
            }

            var bulkMineralByWeight = new NanoMineralModel.SampleProperties.BulkMineralWeight(modalMineralogy, mineralDatabase);

            // Deportment is keyed by element, and ToDictionary throws if the factory returns the
            // same element twice.
            Dictionary<QSElement, ElementalDeportment> elementalDeportment =
                _elementalDeportmentFactory.CalculateFullDeportment(bulkMineralByWeight).ToDictionary(o => o.Element, o => o);


            IBseReporting bseReporting;
            data.ProcessedImages.TryGetBseReporting(out bseReporting);

            var roiName = RegionOfInterest.BuildRoiName(roiNumber);
            return _currentCancellationTokenSource.IsCancellationRequested ? null : new CalculationSet(modalMineralogy, mineralDatabase, elementalDeportment, roiName, roiNumber, true);
        }

        private void ProcessMineralsFromRegion(Rectangle region, int pyramidDetailLevelReduction, SynchronisedCalculationSet calculationSet,
            IMeasurementResults data)
        {
            // Region processing reports into 0 to 95 percent of the progress display.
            var progressSubset = new ProgressSubset(_progressDisplay, 0, 95);

            var compositionalRangeStatistics = data.ProcessedImages.GetMineralConcentrations(region, pyramidDetailLevelReduction, progressSubset, _currentCancellationTokenSource.Token);

            // A null result leaves the synchronised set without region data.
            if (compositionalRangeStatistics == null)
            {
                return;
            }
            calculationSet.AddFromRegion(compositionalRangeStatistics);
        }

        /// <summary>
        /// Appends one modal record to the ROI for each compositional range with a positive value.
        /// Ranges at zero or below are skipped. Existing records are not removed here.
        /// </summary>
        private void SaveModalToDatabase(int roiNumber, IMeasurementDataSource measurementDataSource, CalculationSet set, IMineralDatabase mineralDatabase)
        {
            lock (_lockObj)
            {
                if (_currentCancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }
                using (var db = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect(DbConnectMode.Force))
                {
                    var tileSetId = measurementDataSource.Guid();
                    // Throws if the tile set is missing or the ROI is not exactly once present.
                    // The task body's earlier EnsureRoiIsAtRegion call adds the ROI only when the
                    // tile set exists.
                    var roi =
                        db.TileSets.Find(tileSetId).RegionsOfInterest
                            .Single(r => r.RoiNumber == roiNumber);

                    var newModalMinRecords = new List<ModalMinRoiRecord>();
                    foreach (KeyValuePair<Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.CompositionalRangeEntry, double> keyValuePair in set.ModalArea.RawData.BulkValue)
                    {
                        SolidSolutionCompositionalRangeId key = keyValuePair.Key.Id;
                        double value = keyValuePair.Value;
                        if (value <= 0)
                        {
                            continue;
                        }
                        var newRecord = new ModalMinRoiRecord(tileSetId, key, roi, value);
                        newModalMinRecords.Add(newRecord);
                    }

                    roi.ModalMinRecords.AddRange(newModalMinRecords);
                    db.SaveChanges();
                }
            }
        }

        private void AddTaskToQueue(Task<CalculationSet> task, int roiNumber)
        {
            lock (_lockObj)
            {
                // A new request for the ROI now running cancels the older run, which then returns
                // null.
                if (_currentRoiRunning == roiNumber)
                {
                    _currentCancellationTokenSource.Cancel();
                }

                // Continuations are registered before queueing, so every started task clears the
                // state and then starts the next. They use default options, so they run after any
                // outcome.
                task.ContinueWith(t => CleanUpRunningTask()).ContinueWith(t => KickOffTheNextOne());

                _calculationQueue[roiNumber] = task;

                // Starts the task at once if the runner is idle; otherwise it waits for the
                // current continuation chain.
                KickOffTheNextOne();
            }
        }

        private void ProcessParticles(IMeasurementDataSource measurementDataSource, IMineralDatabase mineralDatabase,
            SynchronisedCalculationSet calculationSet, IMeasurementResults data)
        {
            var progress = new ProgressSubset(_progressDisplay, 0, 95);

            var contextFactory = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder);
            using (var db = contextFactory.Connect())
            {
                var tileSetId = measurementDataSource.Guid();
                var compRangesSqlId = db.ModalMinRecords.ToDictionary(mm => mm.CompositionalRange.GetTypeSafeId, mm => 1.0);
            }
        }

        private void SetupProgressBar()
        {
            // Sets the calculating state once stored results could not be used directly, before
            // the lookup.
            _progressDisplay.SetProgressState(ProgressStates.CalculateModalMineralogyProgressState);
        }

        private void Done()
        {
            _progressDisplay.SetProgressState(ProgressStates.ReadyProgressState);
        }

        /// <summary>
        /// A fresh set per calculation, so no region data carries over between ROIs.
        /// </summary>
        private SynchronisedCalculationSet GetSynchronisedCalculationSet(IMineralDatabase mineralDatabase)
        {
            return new SynchronisedCalculationSet(mineralDatabase);
        }
    }
}
