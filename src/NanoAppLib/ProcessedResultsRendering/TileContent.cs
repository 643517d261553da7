/*
 * Decides whether one 1024x1024 TIFF tile is entirely black and keeps the answer in a sidecar file
 * named after the tile plus ".cache". Callers first try LoadPreviousTileIsBlackFromCacheFile; if
 * that fails, AnalyseTileContents scans the pixels and SaveAnalysis writes the verdict. The cache
 * file records the verdict only through its length, so the three texts must each have a different
 * length.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.NanoMineral.Utils;

namespace NanoAppLib.ProcessedResultsRendering
{
	public class TileContent
	{
		private const int ExpectedTileWidthAndHeight = 1024;
		/// <summary>
		/// Only the length of these texts matters; they are plain ASCII, so File.WriteAllText's
		/// UTF-8 output has one byte per character and the file length equals the string length.
		/// </summary>
		internal const string AllBlackTileText = "This cache file represents that the associated TIF file appears to be all black pixels";
		internal const string NotAllBlackTileText = "This cache file represents that the associated TIF file has some pixels that means it's not all black";
		internal const string TileSizeIsNotExpectedText = "The cache file tile size does not match expectations so no conclusion can be drawn from the length of the file without obtaining an updated version of nanomin";
		private readonly string _tiffTileFilename;
		
		public TileContent(string tiffTilefilename)
		{
			CachedContents = TileContents.Unknown;
			_tiffTileFilename = tiffTilefilename;
		}
		
		public TileContents CachedContents { get; set; }
		public string AnalysedFileName => _tiffTileFilename + ".cache";

		/// <summary>
		/// Only a confirmed AllBlack verdict gives true; an unexpected size or Unknown counts as
		/// not black.
		/// </summary>
		public bool IsTheTileContentAllBlack
		{
			get
			{
				switch (CachedContents)
				{
					case TileContents.AllBlack:
						return true;
					case TileContents.NotAllBlack:
						return false;
					case TileContents.ImageSizeNotExpected:
						return false;
					case TileContents.Unknown:
						return false;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
		
		/// <summary>
		/// Returns false when the cache file is missing, which leaves the contents untouched, or
		/// when its length matches none of the texts, which resets them to Unknown.
		/// </summary>
		public bool LoadPreviousTileIsBlackFromCacheFile()
		{
			var checkedFile = new FileInfo(AnalysedFileName);
			if (!checkedFile.Exists)
			{
				return false;
			}

			// the contents are told apart by the length of the cache file
			if (checkedFile.Length == AllBlackTileText.Length)
			{
				CachedContents = TileContents.AllBlack;
			}
			else if (checkedFile.Length == NotAllBlackTileText.Length)
			{
				CachedContents = TileContents.NotAllBlack;
			}
			else if (checkedFile.Length == TileSizeIsNotExpectedText.Length)
			{
				CachedContents = TileContents.ImageSizeNotExpected;
			}
			else
			{
				CachedContents = TileContents.Unknown;
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Unknown cannot be saved; a verdict must first come from loading or analysing.
		/// </summary>
		public void SaveAnalysis()
		{
			string text;
			switch (CachedContents)
			{
				case TileContents.AllBlack:
					text = AllBlackTileText;
					break;
				case TileContents.NotAllBlack:
					text = NotAllBlackTileText;
					break;
				case TileContents.ImageSizeNotExpected:
					text = TileSizeIsNotExpectedText;
					break;
				default:
					throw new Exception("unknown case");
			}
			File.WriteAllText(AnalysedFileName, text);
		}

		private static Bitmap CloneBitmapThreadsafe(Bitmap im)
		{
			// bitmap is not thread safe, yet offers no locking mechanisms anywhere else either
			lock (im)
			{
				return (Bitmap) im.Clone();
			}
		}

		/// <returns>true iff the tile image exists on file</returns>
		public bool AnalyseTileContents()
		{
			var tileFileExists = false;
			// Starts true, so a missing file counts as all black; the method then returns false,
			// and the caller does not write a cache for it.
			var isBlack = true;
			byte r, g, b, a;
			if (File.Exists(_tiffTileFilename))
			{
				tileFileExists = true;
			
				using (var fileStream = new FileStream(_tiffTileFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var fileImage = new Bitmap(fileStream))
				{
					if (fileImage.Width != ExpectedTileWidthAndHeight || fileImage.Height != ExpectedTileWidthAndHeight)
					{
						CachedContents = TileContents.ImageSizeNotExpected;
						// A tile of the wrong size is not scanned; true is returned so that this
						// verdict is still cached.
						return true;
					}

					using(var lockedBitmap = LockedBitmap.CreateReadonly(fileImage))
					{
						var pixelCount = fileImage.Width * fileImage.Height;
						var positions = Enumerable.Range(0, pixelCount).ToList();
						var width = fileImage.Width;
						foreach (var position in positions)
						{
							var column = position % width;
							var row = position / width;
							lockedBitmap.GetPixel(column, row, out r, out g, out b, out a);
							// Any non-zero colour channel ends the scan early; alpha is ignored.
							if ((r | g | b) != 0)
							{
								isBlack = false;
								break;
							}
						}
					}
				}
			}
			CachedContents = isBlack ? TileContents.AllBlack : TileContents.NotAllBlack;
			return tileFileExists;
		}

		public enum TileContents
		{
			AllBlack = 0,
			NotAllBlack = 1,
			ImageSizeNotExpected = 2,
			Unknown = 3,
		}
	}
}
