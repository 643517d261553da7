/*
 * Identifies a classification target as the pair of a solid solution and a compositional range,
 * both of which may be null. Equality, hashing and the unique string all read the two private Id
 * properties rather than the objects, so two instances built from different objects with the same
 * Ids are equal and hash alike.
 */
using System;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions
{
    public class SolidSolutionCompositionalRangeId : IEquatable<SolidSolutionCompositionalRangeId>
    {
        public SolidSolutionCompositionalRangeId(SolidSolution solidSolution, CompositionalRange compositionalRange)
        {
            SolidSolution = solidSolution;
            CompositionalRange = compositionalRange;
        }

        /// <summary>
        /// One shared instance for the pair of nulls; AsUniqueString compares against it by Ids,
        /// not by reference.
        /// </summary>
        public static SolidSolutionCompositionalRangeId Unclassified { get; } = new SolidSolutionCompositionalRangeId(null, null);

        public SolidSolution SolidSolution { get; }
        public CompositionalRange CompositionalRange { get; }

        /// <summary>
        /// A null part reads as Guid.Empty, so equality, hashing and the unique string never
        /// dereference a missing part.
        /// </summary>
        private Guid SolidSolutionId => SolidSolution?.Id ?? Guid.Empty;
        private Guid CompositionalRangeId => CompositionalRange?.Id ?? Guid.Empty;

        public string AsUniqueString()
        {
            // Otherwise each Guid is written in "N" format, 32 hex digits with no hyphens, and the
            // two are joined by an underscore, giving 65 characters.
            return Equals(Unclassified) ? "Unclassified" : $"{SolidSolutionId:N}_{CompositionalRangeId:N}";
        }

        public bool Equals(SolidSolutionCompositionalRangeId other)
        {
            return other != null && SolidSolutionId == other.SolidSolutionId && CompositionalRangeId == other.CompositionalRangeId;
        }

        public override bool Equals(object obj) => Equals(obj as SolidSolutionCompositionalRangeId);

        /// <summary>
        /// Multiplying the first hash by 397 before the XOR means the pairs (a, b) and (b, a)
        /// usually hash differently.
        /// </summary>
        public override int GetHashCode() => SolidSolutionId.GetHashCode() * 397 ^ CompositionalRangeId.GetHashCode();

        public override string ToString() => AsUniqueString();
    }
}
