/*
 * Plain row classes with settable properties. Each per-range table links back through
 * CompositionalRangeId. ElementReferenceSpectrum stands apart, keyed by atomic number and SEM
 * setup, and turns its stored fields into objects.
 */
using System;
using System.Linq;
using Nano.Data.Import.Qemscan;
using QemScan.Measurement.XraySpectrumAnalysis;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    // The recipe tables, the same in the mineral reference database and in a measurement database: a recipe lists its
    // compositional ranges (CompositionalRange.RecipeId), each with these rows.

    public class CompositionalRangeReportingName
    {
        public Guid Id { get; set; }
        public Guid CompositionalRangeId { get; set; }
        public int Level { get; set; }
        public string Name { get; set; }
        public int Colour { get; set; }
    }

    public class CompositionalRangeElement
    {
        public Guid Id { get; set; }
        public Guid CompositionalRangeId { get; set; }
        public int AtomicNumber { get; set; }
        public double WeightFraction { get; set; }
    }

    public class CompositionalRangeSemConfiguration
    {
        public Guid Id { get; set; }
        public Guid CompositionalRangeId { get; set; }
        public string SemType { get; set; }
        public string XrayDetector { get; set; }
        public double BeamVoltageKV { get; set; }
    }

    public class ElementReferenceSpectrum
    {
        public Guid Id { get; set; }
        public int AtomicNumber { get; set; }
        public string SemType { get; set; }
        public string XrayDetector { get; set; }
        public double BeamVoltageKV { get; set; }
        public string Channels { get; set; }

        /// <summary>
        /// A new SystemConfiguration is built on each access, so it can be compared with
        /// IsIdenticalTo, which ignores case in names.
        /// </summary>
        public ISemConfiguration SystemConfig => new SystemConfiguration(SemType, XrayDetector, BeamVoltageKV);

        /// <summary>
        /// Channels holds one count per line; blank lines are dropped and each line goes through
        /// long.Parse, which throws on non-numeric text, so "1\n\n2\n" gives [1, 2].
        /// </summary>
        public ISpectrumForClassification<long> SpectrumForClassification =>
            new EmsSpectrum(Channels.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList());
    }
}
