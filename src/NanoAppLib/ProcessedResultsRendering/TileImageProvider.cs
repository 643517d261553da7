/*
 * Supplies computed pyramid tiles whose pixels depend on the current display options. Setting new
 * options stamps them with a fresh GUID version. Each tile request captures the options and their
 * version together, asks the tile renderer which source files it needs, and then renders the
 * compound image from them. A request stops being current once the provider's options are replaced
 * by a different object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils;
using PyramidRenderer;
using PyramidRenderer.Various;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.ProcessedResultsRendering
{
	public class TileImageProvider : ComputedTileImageProvider
	{
		/// <summary>
		/// Options paired with their version string; replaced as a whole under _lock so that
		/// readers never see options paired with another version.
		/// </summary>
		private Tuple<DisplayOptions, string> _displayOptions;
		private readonly ITileRenderer _tileRenderer;
		private readonly object _lock = new object();

		public TileImageProvider(string fileSystemLocation,
			Size tileSize,
			PerseusBitmapCache cache8b,
			PerseusBitmapCache cache32b,
			PerseusBitmapCache compoundCache,
			ITileRenderer tileRenderer)
			: base(fileSystemLocation, tileSize, cache8b, cache32b, compoundCache, false)
		{
			_tileRenderer = tileRenderer;
		}

		public DisplayOptions DisplayOptions
		{
			get
			{
				lock (_lock)
				{
					return _displayOptions?.Item1;
				}
			}
			set
			{
				lock (_lock)
				{
					// Setting the same instance again keeps the version; any other object, even an
					// equal one, gets a new version.
					if (_displayOptions != null && ReferenceEquals(_displayOptions.Item1, value))
					{
						return;
					}

					var version = Guid.NewGuid().ToString();
					_displayOptions = Tuple.Create(value, version);
				}
			}
		}

		protected override ImageRenderer CreateImageRenderer(int level, int column, int row)
		{
			// DisplayOptions must have been set first, because the renderer reads the version from
			// the captured pair.
			return new NanoImageRenderer(this, level, column, row, _displayOptions, _tileRenderer);
		}

		protected class NanoImageRenderer : ImageRenderer
		{
			private readonly Tuple<DisplayOptions, string> _displayOptions;
			private readonly ITileRenderer _tileRenderer;
			private ITileRenderCallback _tileRenderCallback;

			private new TileImageProvider Owner => (TileImageProvider)base.Owner;

			public NanoImageRenderer(ComputedTileImageProvider owner,
				int level,
				int column,
				int row,
				Tuple<DisplayOptions, string> displayOptions,
				ITileRenderer tileRenderer)
				: base(owner, level, column, row, displayOptions.Item2)
			{
				_displayOptions = displayOptions;
				_tileRenderer = tileRenderer;
			}

			public override bool StillCurrent => ReferenceEquals(Owner.DisplayOptions, _displayOptions.Item1);

			protected override IEnumerable<Tuple<string, int>> GetFilesRequiredInternal()
			{
				_tileRenderCallback = _tileRenderer.ConfigureRenderCallback(_displayOptions.Item1, Level, Column, Row);
				return _tileRenderCallback.FilesRequired;
			}

			public override void RenderCompoundImage(IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output)
			{
				// Needs GetFilesRequiredInternal to have run first, since that call creates the
				// callback used here.
				_tileRenderCallback.Render(inputImages, output);
			}

			public override ImageRenderer CloneRequestWhenMovedToNewLocation(int level, int column, int row)
			{
				return new NanoImageRenderer(Owner, level, column, row, _displayOptions, _tileRenderer);
			}
		}
	}
}
