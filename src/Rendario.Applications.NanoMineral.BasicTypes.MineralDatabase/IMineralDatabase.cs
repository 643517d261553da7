/*
 * Read-only view of a mineral database: its entries, range ids grouped by solid solution, and the
 * largest value per custom property.
 */
using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    public interface IMineralDatabase
    {
        IReadOnlyDictionary<SolidSolution, IReadOnlyList<SolidSolutionCompositionalRangeId>> SolidSolutionCompositionalRangeIds { get; }
        IReadOnlyDictionary<string, double> MaxCustomPropertyValues { get; }
        IReadOnlyList<CompositionalRangeEntry> Entries { get; }
    }
}
