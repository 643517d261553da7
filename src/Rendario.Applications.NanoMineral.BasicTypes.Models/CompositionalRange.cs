using System;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    /// <summary>A compositional range of a solid solution.</summary>
    public class CompositionalRange
    {
        public Guid Id { get; set; }
        public SolidSolution EncompassingSolidSolution { get; set; }
        public Guid GetTypeSafeId => Id;
    }
}
