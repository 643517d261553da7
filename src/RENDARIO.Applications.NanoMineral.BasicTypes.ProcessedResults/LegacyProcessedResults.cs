/*
 * Moves each subfolder of the legacy folder, which sits under the measurement's data folder, into
 * the given results folder. All work goes through IFileSystem. Nothing happens when the legacy
 * folder does not exist. A subfolder whose name already exists at the target stays where it is,
 * and the legacy folder is removed only once it holds no folders or files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults
{
    public interface IProcessedResultsFileUtils
    {
        ProcessedResultsCreation RequiredFilesExist();
        IEnumerable<string> UnchangingFolders();
    }

    // Older versions kept the processed results in `<data folder>/ProcessedResults`; this moves them to the current folder.
    public static class LegacyProcessedResults
    {
        public const string LegacyFolderName = "ProcessedResults";

        public static void Migrate(IMeasurementDataSource measurementDataSource, string dataFolder, IFileSystem fileSystem)
        {
            var legacyFolder = Path.Combine(measurementDataSource.DataFolder, LegacyFolderName);
            if (!fileSystem.DirectoryExists(legacyFolder))
            {
                return;
            }
            // The target has to exist before subfolders can be renamed into it.
            fileSystem.CreateDirectory(dataFolder);
            foreach (var folder in fileSystem.EnumerateDirectories(legacyFolder))
            {
                var target = Path.Combine(dataFolder, Path.GetFileName(folder));
                // An existing target wins, and the legacy copy is left in place; the legacy folder
                // is then not empty, so it survives the check below.
                if (!fileSystem.DirectoryExists(target))
                {
                    fileSystem.RenameDirectory(folder, target);
                }
            }
            if (!fileSystem.EnumerateDirectories(legacyFolder).Any() && !fileSystem.EnumerateFiles(legacyFolder).Any())
            {
                fileSystem.DeleteDirectory(legacyFolder, false);
            }
        }
    }
}
