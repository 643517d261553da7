/*
 * Gives each element an opaque, fully saturated colour from its atomic number, and reports the
 * highest atomic number in the periodic table.
 */
using System.Drawing;
using System.Linq;
using Nano.Utils.Common.QSUtils;

namespace Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase
{
    public interface IElementDatabase
    {
        int MaxAtomicNumber { get; }
        Color GetElementColour(int atomicNumber);
    }

    public class ElementDatabase : IElementDatabase
    {
        /// <summary>
        /// This scans the whole table on each access.
        /// </summary>
        public int MaxAtomicNumber => QSPeriodicTable.Elements.Max(e => e.AtomicNumber);

        // Hues a golden angle apart, so that neighbouring elements differ clearly.
        public Color GetElementColour(int atomicNumber)
        {
            // The hue is measured in sixths of the colour wheel. For atomic number 2: 275.016°
            // gives 4.5836, which is sector 4, rising = (int)(255·0.5836) = 148, and the colour is
            // (148, 0, 255).
            var hue = atomicNumber * 137.508 % 360 / 60;
            var sector = (int)hue;
            var rising = (int)(255 * (hue - sector));
            var falling = 255 - rising;
            switch (sector)
            {
                case 0: return Color.FromArgb(255, 255, rising, 0);
                case 1: return Color.FromArgb(255, falling, 255, 0);
                case 2: return Color.FromArgb(255, 0, 255, rising);
                case 3: return Color.FromArgb(255, 0, falling, 255);
                case 4: return Color.FromArgb(255, rising, 0, 255);
                default: return Color.FromArgb(255, 255, 0, falling);
            }
        }
    }
}
