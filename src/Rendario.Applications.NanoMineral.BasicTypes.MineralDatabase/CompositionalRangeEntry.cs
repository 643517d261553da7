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
            IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, Color> colour)
        {
            Id = id;
            Name = name;
            Colour = colour;
        }

        public SolidSolutionCompositionalRangeId Id { get; }
        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, Color> Colour { get; }
        public IReadOnlyDictionary<MineralDatabaseHierarchy.ReportingLevel, string> Name { get; }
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
