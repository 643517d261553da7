using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    /// <summary>The minerals of a recipe: compositional ranges by solid solution, and the maximum of each custom property.</summary>
    public interface IMineralDatabase
    {
        IReadOnlyDictionary<SolidSolution, IReadOnlyList<SolidSolutionCompositionalRangeId>> SolidSolutionCompositionalRangeIds { get; }
        IReadOnlyDictionary<string, double> MaxCustomPropertyValues { get; }
        IReadOnlyList<CompositionalRangeEntry> Entries { get; }
    }
}
