/*
 * Answers, for each tile file, whether a layer's tile is entirely black. It keeps one TileContent
 * per path in a concurrent dictionary, so each file is examined once per process and, through its
 * cache file, once across runs. Clear drops the results held in memory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using NanoMineralModel;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils
{
	public class EmptyTileManager : IEmptyTileManager
	{
		private const long SizeLimit = 3890;

		private readonly ConcurrentDictionary<string, TileContent> _checkedTiles =
				new ConcurrentDictionary<string, TileContent>();

		
		public void Clear()
		{
			_checkedTiles.Clear();
		}

		public bool IsTileContentAllBlack(LayerToShow layer, int level, int column, int row)
		{
			// A missing layer, pyramid or tile path is reported as all black.
			if (layer == null)
			{
				return true;
			}

			if (layer.PyramidInfo == null)
			{
				return true;
			}

			var tileTiffFileName = layer.PyramidInfo.PathToTile(level, column, row);
			if (tileTiffFileName == null)
			{
				return true;
			}

			if (FindPreviousResult(tileTiffFileName, out var isKnownToBeAllBlack))
			{
				return isKnownToBeAllBlack;
			}

			return IsTheTileAllBlack(tileTiffFileName);
		}
		
		private bool FindPreviousResult(string tileTiffFileName, out bool isKnownToBeAllBlack)
		{
			isKnownToBeAllBlack = false;
			if (_checkedTiles.TryGetValue(tileTiffFileName, out var checkedOrStarted))
			{
				if (checkedOrStarted.CachedContents != TileContent.TileContents.Unknown)
				{
					isKnownToBeAllBlack = checkedOrStarted.IsTheTileContentAllBlack;
					return true;
				}
			}

			return false;
		}

		private bool IsTheTileAllBlack(string tileTiffFileName)
		{
			var tileContent = new TileContent(tileTiffFileName);
			// The thread whose TryAdd succeeds does the loading or analysis; other threads wait on
			// the same TileContent's lock.
			var first = _checkedTiles.TryAdd(tileTiffFileName, tileContent);
			if (!first)
			{
				// another thread registered this tile first
				Trace.Assert(_checkedTiles.TryGetValue(tileTiffFileName, out tileContent));
				if (tileContent.CachedContents != TileContent.TileContents.Unknown)
				{
					return tileContent.IsTheTileContentAllBlack;
				}
			}

			Trace.Assert(tileContent != null);

			// synchronises the workload for this particular file.
			lock (tileContent)
			{
				if (!first)
				{
					// Still Unknown here means the winning thread has produced no verdict, either
					// because it has not started or because it failed; false is returned instead
					// of waiting or retrying.
					if (tileContent.CachedContents == TileContent.TileContents.Unknown)
					{
						// don't "block the world" if something bad happens
						return false;
					}
					
					return tileContent.IsTheTileContentAllBlack;
				}
				
				if (tileContent.LoadPreviousTileIsBlackFromCacheFile())
				{
					return tileContent.IsTheTileContentAllBlack;
				}
				
				// A missing tile file gives false, so its all-black verdict is used but not saved.
				if (tileContent.AnalyseTileContents())
				{
					// the file exists, so store the result to avoid the same analysis next program execution
					tileContent.SaveAnalysis(); 
				} 
				return tileContent.IsTheTileContentAllBlack;
			}
		}
		
	}
}
