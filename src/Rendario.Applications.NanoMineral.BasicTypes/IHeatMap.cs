using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>The colour shown for each grey value of a texture layer.</summary>
    public interface IHeatMap
    {
        Color GetColour(byte value);
        bool IsGrayScale { get; }
    }
}
