/*
 * A solid solution record that holds only a Guid identity and a display name.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions
{
    public class SolidSolution
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
