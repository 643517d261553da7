/*
 * Maps a byte value to a colour and reports whether that mapping is grayscale.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IHeatMap
    {
        Color GetColour(byte value);
        bool IsGrayScale { get; }
    }
}
