using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>Checks a project folder before analysis.</summary>
    public interface IPreAnalysisChecker
    {
        void Check(string dataFolder, RecipeId recipeId, ISemConfiguration measurementSemConfiguration);
    }
}
