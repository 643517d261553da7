/*
 * Loads a recipe's mineral reference data from either the reference database or a results database
 * and applies it to a mineral database. The loader first checks that the recipe exists, then reads
 * its compositional ranges together with their names, colours, element fractions and valid
 * configurations. It keeps only the ranges valid for the given SEM configuration and wraps them
 * with a validation message. MineralReferenceData then lists them as variations or adds each one,
 * with its density, to a MineralDatabase.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Level = Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy.ReportingLevel;

namespace Rendario.Applications.NanoMineral.Database.MineralReferenceData
{
    public interface IMineralReferenceDataLoaderFactory
    {
        IMineralReferenceDataLoader<IMreDbContext> CreateFromMineralReferenceDatabase();
        IMineralReferenceDataLoader<IXRayDbContext> CreateFromResultsDatabase();
    }

    /// <summary>
    /// Contravariant in the context type; the implementation casts whatever it is given to
    /// DbContext.
    /// </summary>
    public interface IMineralReferenceDataLoader<in TDbContext>
    {
        IMineralReferenceData LoadRecipeAndComputeVariations(TDbContext dbContext, RecipeId recipeId, ISemConfiguration semConfiguration);
    }

    public interface IMineralReferenceData
    {
        string ValidationError { get; }
        IEnumerable<MineralDatabaseVariation> MineralDatabaseVariations { get; }
        void UpdateMineralDatabase(IMineralDatabase mineralDatabase);
    }

    public class MineralDatabaseVariation
    {
        public MineralDatabaseVariation(CompositionalRangeEntry entry)
        {
            Entry = entry;
        }

        public CompositionalRangeEntry Entry { get; }
        /// <summary>
        /// Uses the unique string of the entry's Id: "Unclassified" for the null pair, otherwise
        /// the two Ids in N format joined by an underscore.
        /// </summary>
        public string Description => Entry.Id.AsUniqueString();
    }

    public class MineralReferenceDataLoaderFactory : IMineralReferenceDataLoaderFactory
    {
        /// <summary>
        /// Both loaders are the same class and differ only in the context interface they accept;
        /// each needs that context to be an EF Core DbContext as well.
        /// </summary>
        public IMineralReferenceDataLoader<IMreDbContext> CreateFromMineralReferenceDatabase() => new MineralReferenceDataLoader<IMreDbContext>();
        public IMineralReferenceDataLoader<IXRayDbContext> CreateFromResultsDatabase() => new MineralReferenceDataLoader<IXRayDbContext>();
    }

    public class MineralReferenceDataLoader<TDbContext> : IMineralReferenceDataLoader<TDbContext>
    {
        public IMineralReferenceData LoadRecipeAndComputeVariations(TDbContext dbContext, RecipeId recipeId, ISemConfiguration semConfiguration)
        {
            // The cast through object compiles for any TDbContext; an argument that is not a
            // DbContext throws InvalidCastException here.
            var db = (DbContext)(object)dbContext;
            // A null recipe id short-circuits before Find. Both failure cases return a result with
            // no entries and a message instead of throwing.
            if (recipeId == null || db.Set<Recipe>().Find(recipeId.AsGuid) == null)
            {
                return new MineralReferenceData($"The recipe {recipeId} does not exist", new CompositionalRangeEntry[0]);
            }

            // Each of the four queries runs once, and its rows are held in memory;
            // rangeIds.Contains is translated by EF Core into an IN list, and the per-range
            // matching below works on these lists instead of querying once per range.
            var ranges = db.Set<CompositionalRange>().Where(r => r.RecipeId == recipeId.AsGuid).ToList();
            var rangeIds = ranges.Select(r => r.Id).ToList();
            var names = db.Set<CompositionalRangeReportingName>().Where(n => rangeIds.Contains(n.CompositionalRangeId)).ToList();
            var elements = db.Set<CompositionalRangeElement>().Where(e => rangeIds.Contains(e.CompositionalRangeId)).ToList();
            var validFor = db.Set<CompositionalRangeSemConfiguration>().Where(c => rangeIds.Contains(c.CompositionalRangeId)).ToList();

            // A range is kept when any of its configuration rows, made into a SystemConfiguration,
            // is identical to the requested one. Names and colours are then keyed by reporting
            // level, and weight fractions by atomic number. Two name rows with one level, or two
            // element rows with one atomic number, for the same range make ToDictionary throw
            // ArgumentException.
            var entries = ranges
                .Where(r => validFor.Any(c => c.CompositionalRangeId == r.Id && new SystemConfiguration(c.SemType, c.XrayDetector, c.BeamVoltageKV).IsIdenticalTo(semConfiguration)))
                .Select(r => new CompositionalRangeEntry(
                    new SolidSolutionCompositionalRangeId(r.EncompassingSolidSolution, r),
                    names.Where(n => n.CompositionalRangeId == r.Id).ToDictionary(n => (Level)n.Level, n => n.Name),
                    names.Where(n => n.CompositionalRangeId == r.Id).ToDictionary(n => (Level)n.Level, n => Color.FromArgb(n.Colour)),
                    r.Density,
                    elements.Where(e => e.CompositionalRangeId == r.Id).ToDictionary(e => e.AtomicNumber, e => e.WeightFraction)))
                .ToList();
            // When no range matches, the result carries a message but no exception is thrown, so
            // callers must check ValidationError.
            return new MineralReferenceData(entries.Any() ? null : $"The recipe {recipeId} has no mineral for {semConfiguration}", entries);
        }
    }

    /// <summary>
    /// Holds the entries list as it was given and never changes it.
    /// </summary>
    public class MineralReferenceData : IMineralReferenceData
    {
        private readonly IReadOnlyList<CompositionalRangeEntry> _entries;

        public MineralReferenceData(string validationError, IReadOnlyList<CompositionalRangeEntry> entries)
        {
            ValidationError = validationError;
            _entries = entries;
        }

        public string ValidationError { get; }
        /// <summary>
        /// Every enumeration creates new wrappers, so two enumerations yield distinct but
        /// equivalent objects.
        /// </summary>
        public IEnumerable<MineralDatabaseVariation> MineralDatabaseVariations => _entries.Select(e => new MineralDatabaseVariation(e));

        /// <summary>
        /// Only a MineralDatabase can be updated; any other IMineralDatabase makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public void UpdateMineralDatabase(IMineralDatabase mineralDatabase)
        {
            var database = (MineralDatabase)mineralDatabase;
            foreach (var entry in _entries)
            {
                database.Add(entry);
                // Called straight after Add, so each entry's density goes in right after that
                // entry.
                database.AddCustomPropertyValue("Density", entry.Density);
            }
        }
    }
}
