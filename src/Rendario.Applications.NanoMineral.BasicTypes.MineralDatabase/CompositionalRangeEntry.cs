using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    /// <summary>One compositional range of the mineral database, with its name and colour at each reporting level.</summary>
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

        /// <summary>The weight fraction of each element, by atomic number.</summary>
        public IReadOnlyDictionary<int, double> ElementWeightFractions { get; }
    }

    public class MineralDatabaseHierarchy
    {
        /// <summary>The level at which minerals are grouped for display and reporting.</summary>
        public enum ReportingLevel
        {
            CompositionalRange,
            SolidSolution,
            MineralGroup,
        }
    }
}
