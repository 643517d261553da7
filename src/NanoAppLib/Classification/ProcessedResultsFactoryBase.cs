/*
 * Base for factories that build processed results from pyramid files kept in the data source's
 * pyramid folder. On construction it migrates legacy processed results into that folder;
 * subclasses then decide whether creation is possible and supply the X-ray data factory.
 * DeleteResults clears the folder, optionally sparing unchanging subfolders, first with parallel
 * tasks and then sequentially if any task fails. Create assembles composition pyramids and wraps
 * them in a ProcessedResultsFromPyramids, disposing the pyramids if that construction fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using NanoMineralModel;
using NanoMineralModel.Classification;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using NanoMineralModel.Measurements;
using IProcessedResultsFactory = Rendario.Applications.NanoMineral.BasicTypes.IProcessedResultsFactory;

namespace NanoAppLib.Classification
{
    public abstract class ProcessedResultsFactoryBase : IProcessedResultsFactory
    {
        private readonly IMeasurementDataSource _dataSource;
        private readonly PyramidImageCache _pyramidImageCache;
        private readonly Func<IEmptyTileManager> _emptyTileManagerFactory;
        private readonly IFileSystem _fileSystem;

        public abstract ProcessedResultsCreation CanCreate { get; }

        protected abstract SpatialXRayDataFactory CreateXRayDataFactory();

        public string DataFolder => _dataSource.PyramidFolder();

        protected ProcessedResultsFactoryBase(
            IMeasurementDataSource measurementDataSource,
            PyramidImageCache pyramidImageCache,
            Func<IEmptyTileManager> emptyTileManagerFactory,
            IFileSystem fileSystem)
        {
            this._dataSource = measurementDataSource;
            this._pyramidImageCache = pyramidImageCache;
            this._emptyTileManagerFactory = emptyTileManagerFactory;
            _fileSystem = fileSystem;

            // _dataSource must already be assigned here because DataFolder reads it; the migration
            // runs before any subclass constructor body, so subclass fields are not yet set at
            // this point.
            LegacyProcessedResults.Migrate(measurementDataSource, DataFolder, fileSystem);
        }

        /// <summary>
        /// Builds new file utilities rooted in the pyramid folder on each call; nothing is cached
        /// between calls.
        /// </summary>
        private IProcessedResultsFileUtils GetFileUtils()
        {
            return new ProcessedResultsPyramidFileUtils(
                DataFolder, 
                new PyramidDataPaths(DataFolder));
        }

        protected ProcessedResultsCreation CanCreateBaseImpl => GetFileUtils().RequiredFilesExist();

        /// <summary>
        /// With runInParallel, starts one task per folder and one per file and returns them without
        /// waiting, so the caller must wait on them. Otherwise deletes on the calling thread, lets
        /// any exception propagate, and returns null, so that result must not be handed to
        /// Task.WaitAll.
        /// </summary>
        private Task[] DeleteFoldersAndFiles(List<string> foldersToDelete, List<string> filesToDelete, bool runInParallel)
        {
            if (runInParallel)
            {
                var backgroundTasks = new List<Task>();

                foldersToDelete.ForEach(folder =>
                {
                    var task = Task.Run(() => { _fileSystem.DeleteDirectory(folder, true); });
                    backgroundTasks.Add(task);
                });

                filesToDelete.ForEach(file =>
                {
                    var task = Task.Run(() => { _fileSystem.DeleteFile(file); });
                    backgroundTasks.Add(task);
                });

                return backgroundTasks.ToArray();
            }

            foldersToDelete.ForEach(folder => { _fileSystem.DeleteDirectory(folder, true); });
            filesToDelete.ForEach(file => { _fileSystem.DeleteFile(file); });

            return null;
        }

        public class AlreadyMigratedException : Exception
        {
            public AlreadyMigratedException(string message) : base(message)
            {

            }
        }

        /// <summary>
        /// With keepUnchangingFiles true, subfolders the file utilities report as unchanging are
        /// removed from the list by exact string comparison of their paths. Files directly in the
        /// folder are deleted whatever the flag.
        /// </summary>
        public void DeleteResults(bool keepUnchangingFiles = true)
        {
            var foldersToDelete = new List<string>();
            var filesToDelete = new List<string>();
            var excludeFolders = keepUnchangingFiles ? GetFileUtils().UnchangingFolders().ToList() : Enumerable.Empty<string>().ToList();

            // If enumerating the pyramid folder raises DirectoryNotFoundException, the folder is
            // treated as already gone and the method returns without deleting anything.
            try
            {
                foreach (var folder in _fileSystem.EnumerateDirectories(DataFolder).Except(excludeFolders))
                {
                    foldersToDelete.Add(folder);
                }

                foreach (var file in _fileSystem.EnumerateFiles(DataFolder))
                {
                    filesToDelete.Add(file);
                }

                // Waits for every parallel deletion; a failure in any task surfaces as
                // AggregateException, which triggers a sequential retry over the same two lists,
                // including items that were already deleted. Exceptions from that retry are not
                // caught here.
                Task.WaitAll(DeleteFoldersAndFiles(foldersToDelete, filesToDelete, true));
            }
            catch (DirectoryNotFoundException)
            {
                //do nothing, it's already deleted
            }
            catch (AggregateException)
            {
                // Something went wrong, try deleting in a single thread
                DeleteFoldersAndFiles(foldersToDelete, filesToDelete, false);
            }

        }

        /// <summary>
        /// Builds composition pyramids over the pyramid folder, using a new empty-tile manager from
        /// the injected delegate and a raw pyramid access factory resolved from the global service
        /// locator. It then wraps them with the data source, both databases and a fresh X-ray data
        /// factory from the subclass. Failures are thrown, not reported as a null result.
        /// </summary>
        public RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResults Create(
            IMineralDatabase mineralDatabase, 
            IElementDatabase elementDatabase,
            Tuple<RecipeId, string> classifiedRecipe, 
            IBseReporting bseReporting)
        {
            // Declared outside the try so the finally block can tell whether construction got as
            // far as the results object.
            ProcessedResults createdResults = null;
            ProcessedResultsCompositionPyramids compositionLayers = null;

            try
            {
                var pyramidDataPaths = new PyramidDataPaths(DataFolder);
                var pyramidAccessFactory = ServiceLocator.Current.GetInstance<IRawPyramidAccessFactory>();
                var emptyTileManager = _emptyTileManagerFactory();
                compositionLayers = new ProcessedResultsCompositionPyramids(
                    mineralDatabase,
                    elementDatabase,
                    pyramidDataPaths, 
                    _pyramidImageCache, 
                    new Pyramids.PyramidInfoLoader(),
                    pyramidAccessFactory,
                    bseReporting,
                    emptyTileManager);

                createdResults = new ProcessedResultsFromPyramids(
                    _dataSource, 
                    mineralDatabase,
                    elementDatabase,
                    CreateXRayDataFactory(),
                    DataFolder, 
                    compositionLayers,
                    classifiedRecipe,
                    bseReporting);
            }
            finally
            {
                // The pyramids are disposed only when ProcessedResultsFromPyramids was not
                // created. On success they stay undisposed for the returned results to use.
                if (createdResults == null)
                {
                    compositionLayers?.Dispose();
                }
            }

            return createdResults;
        }

    }
}
