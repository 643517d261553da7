/*
 * Display options for element rendering: the base texture options plus a read-only list of integer
 * layer identifiers, assigned as given without any checking.
 */
using System.Collections.Generic;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.ProcessedResultsRendering
{
	public class ElementDisplayOptions : DisplayOptions
	{
		public IReadOnlyList<int> ElementLayers { get; private set; }


		public ElementDisplayOptions(IReadOnlyList<int> elementLayers, TextureDisplayOptions textureDisplayOptions)
			: base(textureDisplayOptions)
		{
			ElementLayers = elementLayers;
		}
	}
}
