/*
 * Decides from the disk whether processed results can be created, judged only by the BSE texture
 * pyramid folder under the given PyramidDataPaths. It reports that same folder as the one that
 * does not change.
 */
using System.Collections.Generic;
using System.IO;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    public class ProcessedResultsPyramidFileUtils : IProcessedResultsFileUtils
    {
        private readonly PyramidDataPaths _pyramidDataPaths;

        public ProcessedResultsPyramidFileUtils(string dataFolder, PyramidDataPaths pyramidDataPaths)
        {
            _pyramidDataPaths = pyramidDataPaths;
        }

        /// <summary>
        /// Enabled exactly when the BSE texture pyramid folder exists; what is inside the folder is
        /// not checked.
        /// </summary>
        public ProcessedResultsCreation RequiredFilesExist()
        {
            return Directory.Exists(_pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse))
                ? ProcessedResultsCreation.Enabled
                : ProcessedResultsCreation.Disabled;
        }

        /// <summary>
        /// Returns a one-element array holding the same path that RequiredFilesExist tests.
        /// </summary>
        public IEnumerable<string> UnchangingFolders()
        {
            return new[] { _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse) };
        }
    }
}
