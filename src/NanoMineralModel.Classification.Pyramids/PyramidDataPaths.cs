/*
 * Builds the folder path of each kind of pyramid beneath one containing folder, using either a
 * fixed name or a prefix plus the mineral, element or texture layer. It also scans that folder for
 * texture pyramids. Texture folders are matched only by the prefix with a space, so calling
 * UpdateLegacyFolderNames first lets TexturePyramidsOnDisk also see folders stored under the
 * underscore prefix.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoMineralModel.Classification.Pyramids
{
    public class PyramidDataPaths
    {
        private const string TexturePrefix = "Texture ";

        // older versions named texture pyramid folders "Texture_<layer name>"
        private const string LegacyTexturePrefix = "Texture_";

        public PyramidDataPaths(string containingFolder)
        {
            ContainingFolder = containingFolder;
        }

        public string ContainingFolder { get; }

        public string PathToMergedCompositionalRangePyramid => Path.Combine(ContainingFolder, "Merged");

        public string PathToMineralPyramid(string mineralName) => Path.Combine(ContainingFolder, "Mineral " + mineralName);

        public string PathToElementPyramid(int atomicNumber) => Path.Combine(ContainingFolder, "Element " + atomicNumber);

        public string PathToTextureLayerPyramid(TextureLayer textureLayer) => Path.Combine(ContainingFolder, TexturePrefix + textureLayer.Name);

        public string PathToUnclassifiedLayerPyramid() => Path.Combine(ContainingFolder, "Unclassified");

        public string PathToPorosityPyramid() => Path.Combine(ContainingFolder, "Porosity");

        /// <summary>
        /// Renames, for example, "Texture_BSE" to "Texture BSE". When the new name is already
        /// taken, the legacy folder stays where it is, so both folders can then exist side by side.
        /// </summary>
        public void UpdateLegacyFolderNames()
        {
            foreach (var folder in Directory.GetDirectories(ContainingFolder, LegacyTexturePrefix + "*"))
            {
                var renamed = Path.Combine(ContainingFolder, TexturePrefix + Path.GetFileName(folder).Substring(LegacyTexturePrefix.Length));
                if (!Directory.Exists(renamed))
                {
                    Directory.Move(folder, renamed);
                }
            }
        }

        /// <summary>
        /// Returns layer names with the prefix removed, so "Texture BSE" yields "BSE". ToList fixes
        /// the result to the folders present at the moment of the call.
        /// </summary>
        public IEnumerable<string> TexturePyramidsOnDisk()
        {
            return Directory.GetDirectories(ContainingFolder, TexturePrefix + "*")
                .Select(folder => Path.GetFileName(folder).Substring(TexturePrefix.Length))
                .ToList();
        }
    }
}
