/*
 * Opens a project's EDS tilesets. For each tile layer other than the one already loaded, it starts
 * a low-priority background database migration, waits for all of them, and then reads each
 * migrated database into a TileLayerInfo. Whenever a database is about to migrate, its factory
 * raises MigrationIsAboutToHappen. The handler marshals that event to the UI thread and asks the
 * user through the MigrationDialog created by the current public call; silent mode approves
 * without asking. Cancellation surfaces as OperationCanceledException, which becomes a null result
 * or Cancelled = true.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CommonServiceLocator;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Nano.Utils.Common;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.Utils;
using Nano.Utils.Common.Databases;
using NanoMineralModel;
using NanoMineralModel.Measurements.Maps;
using Path = System.IO.Path;

namespace NanoAppLib
{
    public class TileSetOpenerFactory
    {
        public class EdsLayerMigrationResult
        {
            public List<TileLayerInfo> ExistingEdsLayers { get; set; }
            public bool LoadingCurrentProject { get; set; }
        }

        public class MineralogyDataMigrationResult
        {
            public bool Cancelled { get; set; } = false;
        }

        readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        readonly Func<IXrayIO> _xrayIoFactory;
        readonly Control _baseWinformControl;
        readonly IWinFormColourTheme _colourTheme;
        MigrationDialog _tilesetMigrationPrompt;
        readonly IMessageDisplayer _messageDisplayer;
        readonly bool _runningInSilentMode;
        /// <summary>
        /// Starts signalled and lets only one worker thread at a time marshal a confirmation
        /// request to the UI thread.
        /// </summary>
        readonly AutoResetEvent _isMigrationBeingConfirmed = new AutoResetEvent(true);

        public TileSetOpenerFactory(Control baseWinformControl, Func<IXrayIO> xrayIoFactory, IWinFormColourTheme colourTheme, IMessageDisplayer messageDisplayer, bool runningInSilentMode = false)
        {
            _baseWinformControl = baseWinformControl;
            // Resolved from the global service locator, so it must be registered before this
            // constructor runs.
            _dbContextFactoryFactory = ServiceLocator.Current.GetInstance<IXRayDbContextFactoryFactory>();

            _xrayIoFactory = xrayIoFactory;
            _colourTheme = colourTheme;
            _messageDisplayer = messageDisplayer;
            _runningInSilentMode = runningInSilentMode;
        }

        public async Task<EdsLayerMigrationResult> ReadEdsLayersAndMigrate(string mapsProjectFile, List<TileLayer> edsLayers, IMeasurementDataSource loadedDataSource)
        {
            // These defaults are returned unchanged when there are no layers, or when the only
            // layer is the project already loaded.
            EdsLayerMigrationResult result = new EdsLayerMigrationResult {ExistingEdsLayers = new List<TileLayerInfo>(), LoadingCurrentProject = false};
            List<EdsLayerMigration> backgroundDatabaseMigrations = new List<EdsLayerMigration>();
            // Keeps the original list so the finally block disposes every started migration, even
            // after backgroundDatabaseMigrations is replaced by the filtered copy.
            List<EdsLayerMigration> startedMigrations = backgroundDatabaseMigrations;
            using (_tilesetMigrationPrompt = new MigrationDialog())
            {
                try
                {
                    // The migrations are already running when this returns; the await only
                    // collects their outcome.
                    var tasks = MigrateAllTilesetsToLatestVersionAsync(mapsProjectFile, edsLayers, loadedDataSource, result, backgroundDatabaseMigrations);
                    try
                    {
                        await Task.WhenAll(tasks);
                        _tilesetMigrationPrompt.HideMigrationInProgressMessage();
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled migration makes the whole read return null, so callers must
                        // check for it; the finally block still disposes every migration.
                        return null;
                    }
                    catch (Exception)
                    {
                        /* Let tileset migrations that support it finish, only throw an error if the process fails for them */
                        backgroundDatabaseMigrations = backgroundDatabaseMigrations.Where(b => !b.MigrationTask.IsFaulted).ToList();
                        // With three layers and one faulted migration, the other two are still
                        // read and the faulted one is silently left out; the error is rethrown
                        // only when every migration faulted.
                        if (!backgroundDatabaseMigrations.Any())
                            throw;
                    }
                    result.ExistingEdsLayers = ReadTilesetDetails(backgroundDatabaseMigrations);
                }
                finally
                {
                    // Disposal errors are swallowed so one failure neither stops the rest from
                    // being disposed nor replaces an exception already in flight.
                    startedMigrations.ForEach(b =>
                    {
                        try { b.Dispose(); } catch (Exception) { }
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Only cancellation is caught; any other migration error propagates to the caller.
        /// </summary>
        public async Task<MineralogyDataMigrationResult> ReadAndMigrationMapsMineralogyData(IMeasurementDataSource newDataSet)
        {
            using (_tilesetMigrationPrompt = new MigrationDialog())
            {
                try
                {
                    await MigrateMapsMineralogyDatasetToLatestVersionAsync(newDataSet);
                    _tilesetMigrationPrompt.HideMigrationInProgressMessage();
                }
                catch (OperationCanceledException)
                {
                    return new MineralogyDataMigrationResult { Cancelled = true };
                }
            }

            return new MineralogyDataMigrationResult();
        }

        List<TileLayerInfo> ReadTilesetDetails(List<EdsLayerMigration> backgroundDatabaseMigrations)
        {
            List<TileLayerInfo> edsLayers = new List<TileLayerInfo>();
            // Databases are read concurrently, so the order of the returned list is not fixed, and
            // the lock is needed because List<T> is not thread-safe.
            Parallel.ForEach(backgroundDatabaseMigrations, migration =>
            {
                // Opened read-only and without migration, because migration has already been
                // attempted for this database.
                using (var db = migration.XrayDbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
                {
                    TileSetIdLookup tileSetLookup = db.TileSetIdLookup.FirstOrDefault(l => l.ExternalId == migration.MapsTileLayer.Guid);
                    // Layers whose Guid has no lookup row, or whose tileset row is missing, are
                    // skipped, so the result can be shorter than the list of migrations.
                    if (tileSetLookup == null)
                        return;
                    var ts = db.TileSets.Find(tileSetLookup.TileSet_Id);
                    if (ts == null) 
                        return;
                     
                    var xraysAvailable = CheckIfXraysAreAvailableForTileset(db);
                    var tsImage = GetTilesetImage(ts, Path.GetDirectoryName(migration.XrayDbContextFactory.DatabaseFilePath));
                    var recipeName = ReadClassifiedRecipeName(db, ts.ClassifiedRecipeId);
                    // The full image and a 100x100 copy made from it become owned by the
                    // TileLayerInfo, which frees both in Dispose.
                    TileLayerInfo tileLayer = new TileLayerInfo
                    {
                        MapsTileLayer = migration.MapsTileLayer,
                        ClassificationDate = ts.LastModified,
                        IsStitched = !ts.IsUnStitched,
                        XraysAvailable = xraysAvailable,
                        ThumbnailImageLarge = tsImage,
                        ThumbnailImage = tsImage?.GetThumbnailImage(100, 100, null, IntPtr.Zero),
                        Width = ts.TotalHorizontalMicrons,
                        Height = ts.TotalVerticalMicrons,
                        StartDate = ts.MeasurementStartTime,
                        RecipeName = recipeName
                    };

                    lock (edsLayers)
                    {
                        edsLayers.Add(tileLayer);
                    }
                }
            });

            return edsLayers;
        }

        /// <summary>
        /// A null recipe or an empty Guid counts as unclassified, while a Guid missing from the
        /// recipe list gives "Unknown".
        /// </summary>
        static string ReadClassifiedRecipeName(IXRayDbContext db, RecipeId classifiedRecipeId)
        {
            if (classifiedRecipeId == null)
                return "Unclassified";

            var id = classifiedRecipeId.AsGuid;
            if (id != Guid.Empty)
                return db.RecipesList.Find(id)?.Name ?? "Unknown";
            return "Unclassified";
        }

        /// <summary>
        /// True only when the X-ray file for this database opens and holds at least one spectrum.
        /// </summary>
        bool CheckIfXraysAreAvailableForTileset(IXRayDbContext db)
        {
            var xraysAvailable = false;
            using (var xrayIO = _xrayIoFactory())
            {
                var xrayFilename = db.DbConnection.GetXrayFilenameForDbConnection();
                if (xrayIO.OpenForReading(xrayFilename))
                {
                    xraysAvailable = xrayIO.SpectraCount != 0;
                }

                return xraysAvailable;
            }
        }

        Task[] MigrateAllTilesetsToLatestVersionAsync(string mapsProjectFile, List<TileLayer> edsLayers,
            IMeasurementDataSource loadedDataSource, EdsLayerMigrationResult result, List<EdsLayerMigration> backgroundDatabaseMigrations)
        {
            foreach (TileLayer edsLayer in edsLayers)
            {
                // The layer matching the currently loaded maps dataset is flagged and skipped, so
                // it is neither migrated nor listed.
                if (loadedDataSource != null && loadedDataSource is MapsDataSource mapsData)
                {
                    if (edsLayer.Guid == mapsData.ExternalTileSetGuid)
                    {
                        result.LoadingCurrentProject = true;
                        continue;
                    }
                }

                // The data folder is derived from the project file and the layer Guid.
                var tileSetFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(
                    MapsDataSource.GetDataFolder(mapsProjectFile, edsLayer.Guid.ToString(), _dbContextFactoryFactory),
                    null);

                var tileSetMigration = new XrayDbMigrationUx(tileSetFactory);
                // Subscribed before TryMigrate starts, so the confirmation prompt can be raised
                // during migration.
                tileSetFactory.MigrationIsAboutToHappen += DbContextFactory_MigrationIsAboutToHappen;

                // Each entry pairs the migration task with its factory and layer, for filtering on
                // failure, reading details and later disposal.
                backgroundDatabaseMigrations.Add(new EdsLayerMigration(tileSetMigration.TryMigrate(ThreadPriority.Lowest), tileSetFactory, edsLayer));
            }

            return backgroundDatabaseMigrations.Select(i => i.MigrationTask).ToArray();
        }

        async Task MigrateMapsMineralogyDatasetToLatestVersionAsync(IMeasurementDataSource newDataSet)
        {
            var databaseFactory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(newDataSet.DataFolder, null);
            var databaseMigration = new XrayDbMigrationUx(databaseFactory);
            databaseFactory.MigrationIsAboutToHappen += DbContextFactory_MigrationIsAboutToHappen;

            await databaseMigration.TryMigrate(ThreadPriority.Lowest);
        }

        /// <summary>
        /// Prefers the thumbnail stored in tileset metadata and falls back to the first BSE tile on
        /// disk; an unreadable or unsupported file gives null.
        /// </summary>
        static Image GetTilesetImage(TileSet tileset, string datapath)
        {
            if (tileset != null && tileset.Metadata != null)
            {
                Image img = tileset.Metadata.ThumbnailImage;
                if (img != null)
                    return img;
            }

            var bseBigImagePath = FindBseTileImage(datapath);
            if (bseBigImagePath == null) return null;
            
            // Paths are built with backslashes, so they are converted to the platform separator
            // before loading.
            try { return Image.FromFile(bseBigImagePath.Replace('\\', Path.DirectorySeparatorChar)); } catch (IOException) { } catch (ArgumentException) { }
            return null;
        }

        /// <summary>
        /// Three layouts are checked in order: a directory whose path contains "BseImage-", a
        /// folder named inside BsePath.txt relative to the base folder, and a fixed data-results
        /// path; null if none exists.
        /// </summary>
        static string FindBseTileImage(string baseFolder)
        {
            var impathNew = Directory.EnumerateDirectories(baseFolder).Where(fn => fn.Contains("BseImage-")).FirstOrDefault();
            if (impathNew != null)
                return Path.Combine(impathNew, "0\\data\\l_0\\c_0\\tile_0.tif");
            var bPathFile = Path.Combine(baseFolder, "BsePath.txt");
            if (File.Exists(bPathFile))
            {
                var bsePath = File.ReadAllText(bPathFile);
                return Path.Combine(Path.Combine(baseFolder, bsePath), "data\\l_0\\c_0\\tile_0.tif");
            }
            var imPath = Path.Combine(baseFolder, "data-results\\Texture BSE\\data\\l_0\\c_0");
            if (Directory.Exists(imPath))
                return Path.Combine(imPath, "tile_0.tif");
            return null;
        }

        /// <summary>
        /// Silent mode approves every migration without showing anything.
        /// </summary>
        async void DbContextFactory_MigrationIsAboutToHappen(object sender, MigrationEventArgs e)
        {
            if (_runningInSilentMode)
            {
                e.CancelMigration = false;
                return;
            }

            // On a worker thread, the handler waits its turn, re-enters itself synchronously on
            // the UI thread (where InvokeRequired is false), and then releases the next waiter.
            if (_baseWinformControl?.InvokeRequired ?? false)
            {
                _isMigrationBeingConfirmed.WaitOne();
                _baseWinformControl.Invoke((MethodInvoker)delegate { DbContextFactory_MigrationIsAboutToHappen(sender, e); });
                _isMigrationBeingConfirmed.Set();
                return;
            }

            await _tilesetMigrationPrompt.TryShowMigrationMessage(_messageDisplayer, _colourTheme, _baseWinformControl, new InvokableControl(_baseWinformControl));
            // The migration is cancelled unless the user confirmed it in the dialog.
            e.CancelMigration = !_tilesetMigrationPrompt.IsMigrationConfirmed;
        }
    }
}
