using System.Collections.Generic;
using System.IO;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    /// <summary>Processed results can be created once the BSE pyramid is there; it never changes.</summary>
    public class ProcessedResultsPyramidFileUtils : RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.IProcessedResultsFileUtils
    {
        private readonly PyramidDataPaths _pyramidDataPaths;

        public ProcessedResultsPyramidFileUtils(string dataFolder, PyramidDataPaths pyramidDataPaths)
        {
            _pyramidDataPaths = pyramidDataPaths;
        }

        public ProcessedResultsCreation RequiredFilesExist()
        {
            return Directory.Exists(_pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse))
                ? ProcessedResultsCreation.Enabled
                : ProcessedResultsCreation.Disabled;
        }

        public IEnumerable<string> UnchangingFolders()
        {
            return new[] { _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse) };
        }
    }
}
