/*
 * Interns texture layers by name: GetOrCreate returns one shared instance per name, so two layers
 * with the same name are the same object and reference equality is enough.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class TextureLayer
    {
        private static readonly ConcurrentDictionary<string, TextureLayer> Layers = new ConcurrentDictionary<string, TextureLayer>();

        private TextureLayer(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Static initialisers run in textual order, so Layers exists before this calls
        /// GetOrCreate, and Bse is set before NonMineralLayers reads it.
        /// </summary>
        public static TextureLayer Bse { get; } = GetOrCreate("BSE");

        public static IReadOnlyCollection<TextureLayer> NonMineralLayers { get; } = new[] { Bse };

        public static TextureLayer GetOrCreate(string name)
        {
            return Layers.GetOrAdd(name, n => new TextureLayer(n));
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
