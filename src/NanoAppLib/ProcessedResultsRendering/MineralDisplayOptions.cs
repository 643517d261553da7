/*
 * Settings for mineral rendering, fixed at construction: the chosen compositional-range layers,
 * the hierarchy reporting level, whether every mineral is selected, and how unclassified pixels
 * are shown, all on top of the base texture options.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.ProcessedResultsRendering
{
	public class MineralDisplayOptions : DisplayOptions
	{
		public IReadOnlyList<CompositionalRangeEntry> MineralLayers { get; private set; }
		public MineralDatabaseHierarchy.ReportingLevel Level { get; private set; }
		/// <summary>
		/// Kept separately from MineralLayers; the constructor does not check it against the list's
		/// contents.
		/// </summary>
		public bool AllMineralsSelected { get; private set; }

		public UnclassifiedDisplayOptions UnclassifiedDisplayOptions { get; private set; }
		
		public MineralDisplayOptions(
			IReadOnlyList<CompositionalRangeEntry> mineralLayers,
			MineralDatabaseHierarchy.ReportingLevel level,
			bool allMineralsSelected,
			TextureDisplayOptions textureDisplayOptions,
			UnclassifiedDisplayOptions unclassifiedDisplayOptions) 
			: base(textureDisplayOptions)
		{
			MineralLayers = mineralLayers;
			Level = level;
			AllMineralsSelected = allMineralsSelected;
			UnclassifiedDisplayOptions = unclassifiedDisplayOptions;
		}
	}
	
	/// <summary>
	/// Whether unclassified pixels are drawn and in which colour, both set once in the constructor.
	/// </summary>
	public class UnclassifiedDisplayOptions
	{
		public UnclassifiedDisplayOptions(bool enabled, Color color)
		{
			Enabled = enabled;
			Color = color;
		}

		public bool Enabled { get; private set; }
		public Color Color { get; private set; }
	}
}
