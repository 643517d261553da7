/*
 * Describes one compositional range in the mineral database. It holds an id, a name and a colour
 * per reporting level (range, solid solution, mineral group), a density, and element weight
 * fractions keyed by atomic number. Density defaults to 0, so BulkMineralWeight gives such an
 * entry zero weight. Missing fractions become an empty map, so readers need no null check, and
 * such an entry adds nothing to elemental deportment.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    public class CompositionalRangeEntry
    {
        public CompositionalRangeEntry(SolidSolutionCompositionalRangeId id,
            IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, string> name,
            IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, Color> colour,
            double density = 0,
            IReadOnlyDictionary<int, double> elementWeightFractions = null)
        {
            Id = id;
            Name = name;
            Colour = colour;
            Density = density;
            ElementWeightFractions = elementWeightFractions ?? new Dictionary<int, double>();
        }

        public SolidSolutionCompositionalRangeId Id { get; }
        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, Color> Colour { get; }
        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, string> Name { get; }
        public double Density { get; }

        public IReadOnlyDictionary<int, double> ElementWeightFractions { get; }
    }

    public class MineralDatabaseHierarchy
    {
        public enum ReportingLevel
        {
            CompositionalRange,
            SolidSolution,
            MineralGroup,
        }
    }
}
