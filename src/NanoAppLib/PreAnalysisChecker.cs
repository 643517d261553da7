/*
 * Checks before analysis that the deepest mineral pyramid tile path under a processed folder stays
 * below the classic 260-character Windows path limit. It loads mineral reference data for the
 * recipe and SEM configuration and takes the variation with the longest description. It then
 * builds a sample tile path at the largest layer, column and row numbers and throws if that path
 * is too long.
 */
using System.IO;
using System.Linq;
using NanoMineralModel.Classification.Pyramids;
using NanoMineralModel.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.Database.MineralReferenceData;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Nano.Utils.Common.Databases;
using PyramidRenderer.ImagePyramid;

namespace NanoAppLib
{
    public class PreAnalysisChecker : IPreAnalysisChecker
    {
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private readonly IMineralReferenceDbContextFactory _mreContextFactory;

        public PreAnalysisChecker(IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory, IMineralReferenceDbContextFactory mreContextFactory)
        {
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _mreContextFactory = mreContextFactory;
        }

        /// <summary>
        /// The mineral reference database connection stays open only for the duration of the check.
        /// </summary>
        public void Check(string dataFolder, RecipeId recipeId, ISemConfiguration measurementSemConfiguration)
        {
            using (var mreDbContext = _mreContextFactory.Connect())
            {
                VerifyProjectFolderLengthForAnalysisResults(dataFolder, recipeId, measurementSemConfiguration, mreDbContext);
            }
        }

        private void VerifyProjectFolderLengthForAnalysisResults(string processedFolder, RecipeId recipeId, ISemConfiguration semConfiguration, IMreDbContext mreDbContext)
        {
            var dataPaths = new PyramidDataPaths(processedFolder);
            // These parameters only shape the tile path and create no pyramid; the template nests
            // layer and column into folder names and row into the file name.
            var dummyParams = new PyramidParameters
            {
                FilePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif",
                ImageSize = new System.Drawing.Size(1000000, 1000000),
                TileSize = new System.Drawing.Size(1024, 1024),
                Step = 1,
            };
            // These upper bounds set the digit counts of the sample path, so its length is the
            // widest case the check covers.
            const int maxSampleLayerNumber = 99;
            const int maxCol = 999;
            const int maxRow = 999;

            IMineralReferenceData mineralReferenceData = _mineralReferenceDataLoaderFactory.CreateFromMineralReferenceDatabase().LoadRecipeAndComputeVariations(mreDbContext, recipeId, semConfiguration);
            // A validation error aborts the check with InvalidDatasetException, wrapping the error
            // text in an InvalidDataException.
            if (mineralReferenceData.ValidationError != null)
            {
                throw new InvalidDatasetException($"Unable to retrieve mineral reference data for SEM configuration {semConfiguration}", new InvalidDataException(mineralReferenceData.ValidationError));
            }

            // Seeded with the first variation, the fold keeps the longer description and lets the
            // later one win ties, so descriptions of lengths 4, 9 and 9 select the third.
            var variation = mineralReferenceData.MineralDatabaseVariations.Aggregate(mineralReferenceData.MineralDatabaseVariations.FirstOrDefault(), (max, cur) => max.Description.Length > cur.Description.Length ? max : cur);
            // The cast calls PathToTile through the IPyramidInfo interface.
            var path = ((IPyramidInfo)new PyramidInfo(dataPaths.PathToMineralPyramid(variation.Description), dummyParams)).PathToTile(maxSampleLayerNumber, maxCol, maxRow);
            // A path of exactly 260 characters already counts as too long.
            if (path.Length >= 260)
            {
                throw new PathTooLongException();
            }
        }
    }
}
