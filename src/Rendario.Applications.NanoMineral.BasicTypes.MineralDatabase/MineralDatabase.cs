/*
 * In-memory mineral database filled through Add and AddCustomPropertyValue; entries keep their
 * insertion order and duplicates are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    public class MineralDatabase : IMineralDatabase
    {
        private readonly List<CompositionalRangeEntry> _entries = new List<CompositionalRangeEntry>();
        private readonly Dictionary<string, double> _maxCustomPropertyValues = new Dictionary<string, double>();

        public IReadOnlyList<CompositionalRangeEntry> Entries => _entries;

        /// <summary>
        /// Rebuilt on each access. Entries are grouped by solid solution Id, each key is the
        /// SolidSolution object of the group's first entry, and each list keeps insertion order.
        /// </summary>
        public IReadOnlyDictionary<SolidSolution, IReadOnlyList<SolidSolutionCompositionalRangeId>> SolidSolutionCompositionalRangeIds =>
            _entries.GroupBy(e => e.Id.SolidSolution.Id)
                .ToDictionary(g => g.First().Id.SolidSolution, g => (IReadOnlyList<SolidSolutionCompositionalRangeId>)g.Select(e => e.Id).ToList());

        public IReadOnlyDictionary<string, double> MaxCustomPropertyValues => _maxCustomPropertyValues;

        public void Add(CompositionalRangeEntry entry)
        {
            _entries.Add(entry);
        }

        public void AddCustomPropertyValue(string name, double value)
        {
            // Keeps a running maximum per name, so values 3, 7 and 5 leave 7.
            _maxCustomPropertyValues[name] = _maxCustomPropertyValues.TryGetValue(name, out var max) ? Math.Max(max, value) : value;
        }
    }
}
