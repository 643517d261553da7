using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions
{
    /// <summary>A solid solution (mineral series) that encompasses compositional ranges.</summary>
    public class SolidSolution
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
