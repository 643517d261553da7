/*
 * Element table built from a space-separated list of symbols, where each symbol's position gives
 * its atomic number, with a lookup by symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nano.Utils.Common.QSUtils
{
    public class QSElement
    {
        public QSElement(int atomicNumber, string symbol)
        {
            AtomicNumber = atomicNumber;
            Symbol = symbol;
        }

        public int AtomicNumber { get; }
        public string Symbol { get; }

        public override string ToString() => Symbol;
    }

    public static class QSPeriodicTable
    {
        private const string Symbols =
            "H He Li Be B C N O F Ne Na Mg Al Si P S Cl Ar K Ca Sc Ti V Cr Mn Fe Co Ni Cu Zn Ga Ge As Se Br Kr " +
            "Rb Sr Y Zr Nb Mo Tc Ru Rh Pd Ag Cd In Sn Sb Te I Xe Cs Ba La Ce Pr Nd Pm Sm Eu Gd Tb Dy Ho Er Tm Yb Lu " +
            "Hf Ta W Re Os Ir Pt Au Hg Tl Pb Bi Po At Rn Fr Ra Ac Th Pa U Np Pu Am Cm Bk Cf Es Fm Md No Lr";

        /// <summary>
        /// Built once when the type is initialised; index + 1 gives "He", at index 1, the number 2.
        /// </summary>
        public static IReadOnlyList<QSElement> Elements { get; } =
            Symbols.Split(' ').Select((symbol, index) => new QSElement(index + 1, symbol)).ToList();

        public static QSElement GetElement(string symbol)
        {
            // The input is trimmed and matched without regard to case, so " fe" finds Fe; null or
            // unknown symbols return null.
            return Elements.FirstOrDefault(e => string.Equals(e.Symbol, symbol?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
