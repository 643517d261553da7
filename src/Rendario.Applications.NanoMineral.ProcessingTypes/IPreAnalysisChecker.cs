/*
 * Contract for checking a data folder against a recipe and a measurement's SEM configuration.
 */
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IPreAnalysisChecker
    {
        void Check(string dataFolder, RecipeId recipeId, ISemConfiguration measurementSemConfiguration);
    }
}
