using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes.GrayScalePyramid;
using Rendario.Applications.NanoMineral.Utils;
using NanoMineralModel;
using NanoMineralModel.Classification.Pyramids;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.Reporting
{
	/// <summary>
	/// Create always returns the Maps variant.
	/// </summary>
	public class UnclassifiedPyramidGenerationMigrationFactory : IUnclassifiedPyramidGenerationMigrationFactory
	{
		private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
		private readonly Factory _grayScalePyramidFactory;
		private readonly PyramidImageCache _pyramidImageCache;
		private readonly IDbReadWriteSynchroniser _synchroniser;

		public UnclassifiedPyramidGenerationMigrationFactory(IXRayDbContextFactoryFactory dbContextFactoryFactory,
			Factory grayScalePyramidFactory,
			PyramidImageCache pyramidImageCache,
			IDbReadWriteSynchroniser synchroniser)
		{
			_dbContextFactoryFactory = dbContextFactoryFactory;
			_grayScalePyramidFactory = grayScalePyramidFactory;
			_pyramidImageCache = pyramidImageCache;
			_synchroniser = synchroniser;
		}

		public IUnclassifiedPyramidGenerationMigration Create(IMeasurementDataSource measurementDataSource, PyramidDataPaths pyramidDataPaths)
		{
			return new MapsUnclassifiedPyramidGenerationMigration(
				_dbContextFactoryFactory,
				_grayScalePyramidFactory,
				measurementDataSource,
				_pyramidImageCache,
				pyramidDataPaths, 
				_synchroniser);
		}
	}

	public class QemScanUnclassifiedPyramidGenerationMigration : IUnclassifiedPyramidGenerationMigration
	{
		private readonly Factory _grayScalePyramidFactory;
		private readonly PyramidImageCache _pyramidImageCache;
		private readonly PyramidDataPaths _pyramidDataPaths;
		private readonly IMeasurementResults _measurementResults;

		public QemScanUnclassifiedPyramidGenerationMigration(Factory grayScalePyramidFactory,
			PyramidDataPaths pyramidDataPaths,
			PyramidImageCache pyramidImageCache,
			IMeasurementResults measurementResults)
		{
			_grayScalePyramidFactory = grayScalePyramidFactory;
			_pyramidImageCache = pyramidImageCache;
			_pyramidDataPaths = pyramidDataPaths;
			_measurementResults = measurementResults;
		}


		/// <summary>
		/// The final directory existing marks the work as done. Generation writes to a
		/// "_generating" sibling that is moved into place only on success, so a partial pyramid
		/// never sits at the final path.
		/// </summary>
		public void UpgradeIfRequired(IMessageDisplayer messageDisplayer, CancellationTokenSource cancel)
		{
			if (Directory.Exists(_pyramidDataPaths.PathToUnclassifiedLayerPyramid()))
			{
				return;
			}

			messageDisplayer.ShowBusyMessage("Please wait...", "Optimising Modal Calculation Performance. This may take a few minutes...", true);

			var tempDirectoryWhileGenerating = _pyramidDataPaths.PathToUnclassifiedLayerPyramid() + "_generating";
			var size = _measurementResults.ProcessedImages.MineralogySize;
			var pixelCount = size.Height * size.Width;
			try
			{

				var buffer = new UpdateQueue<double>(_grayScalePyramidFactory(tempDirectoryWhileGenerating, size, _pyramidImageCache));
				for (var x = 0; x < size.Width; x++)
				{
					for (var y = 0; y < size.Height; y++)
					{
						var point = new Point(x, y);
						{
							// Pixels with zero analysis confidence are written with value 1. All
							// other pixels are left unwritten.
							if (_measurementResults.ProcessedImages.GetAnalysisConfidence(point) == 0)
							{
								buffer.Add(new ImageRegion(point), 1);

							}

							// The long cast keeps x * Height from overflowing int. The scan is
							// column-major: with a height of 1000 and a width of 1000, x=10 and
							// y=500 give (500 + 10000) * 100 / 1000000 = 1%.
							messageDisplayer.SetBusyProgress((int)(((y + ((long)x * size.Height)) * 100) / pixelCount));
						}
					}


				}

				// Queued updates must be flushed before the directory is moved.
				buffer.Flush();
			}
			catch
			{
				// A failure removes the partial output and rethrows. The finally block closes the
				// busy message on both paths.
				if (Directory.Exists(tempDirectoryWhileGenerating))
				{
					Directory.Delete(tempDirectoryWhileGenerating, recursive: true);
				}
				throw;
			}
			finally
			{
				messageDisplayer.CloseBusyMessage();
			}

			Directory.Move(tempDirectoryWhileGenerating, _pyramidDataPaths.PathToUnclassifiedLayerPyramid());
		}
	}

	public class MapsUnclassifiedPyramidGenerationMigration : IUnclassifiedPyramidGenerationMigration
	{
		private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
		private readonly Factory _grayScalePyramidFactory;
		private readonly IMeasurementDataSource _measurementDataSource;
		private readonly PyramidImageCache _pyramidImageCache;
		private readonly PyramidDataPaths _pyramidDataPaths;
		private readonly IDbReadWriteSynchroniser _synchroniser;

		public MapsUnclassifiedPyramidGenerationMigration(IXRayDbContextFactoryFactory dbContextFactoryFactory, 
			Factory grayScalePyramidFactory, 
			IMeasurementDataSource measurementDataSource, 
			PyramidImageCache pyramidImageCache,
			PyramidDataPaths pyramidDataPaths, IDbReadWriteSynchroniser synchroniser)
		{
			_dbContextFactoryFactory = dbContextFactoryFactory;
			_grayScalePyramidFactory = grayScalePyramidFactory;
			_measurementDataSource = measurementDataSource;
			_pyramidImageCache = pyramidImageCache;
			_pyramidDataPaths = pyramidDataPaths;
			_synchroniser = synchroniser;
		}

		public void UpgradeIfRequired(IMessageDisplayer messageDisplayer, CancellationTokenSource cancel)
		{
			if(Directory.Exists(_pyramidDataPaths.PathToUnclassifiedLayerPyramid()))
			{
				return;
			}

			messageDisplayer.ShowBusyMessage("Please wait...", "Optimising Modal Calculation Performance. This may take a few minutes...", true);

			var tempDirectoryWhileGenerating = _pyramidDataPaths.PathToUnclassifiedLayerPyramid() + "_generating";
			var dbContextFactory = _dbContextFactoryFactory.CreateFactoryForMeasurementDb(_measurementDataSource.DataFolder);

			SQLiteConnection connection = null;
			try
			{
				using (var db = dbContextFactory.Connect(DbConnectMode.Read, out connection))
				{
					// clean in case of failure
					if (Directory.Exists(tempDirectoryWhileGenerating))
					{
						Directory.Delete(tempDirectoryWhileGenerating, recursive: true);
					}

					var id = _measurementDataSource.Guid();
					// Single throws if the tile set is missing or duplicated.
					var tileSet = db.TileSets.Single(t => t.Id == id);
					var stitchInformation = db.GetStitchInformation(tileSet);
					var size = stitchInformation.StitchedImageSize;
					var tileCount = stitchInformation.TilesById.Count;

					var pyramid = _grayScalePyramidFactory(tempDirectoryWhileGenerating, size, _pyramidImageCache);

					using var command = connection.CreateCommand();
					command.CommandText = RawSql.FindUnclassifiedPoints;

					var buffer = new UpdateQueue<double>(pyramid);

					HashSet<Point> doneTiles = new HashSet<Point>();
					using (var reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							// Returning here skips the flush and the move. The temp directory
							// stays behind and is deleted at the start of the next attempt.
							if (cancel.IsCancellationRequested)
							{
								return;
							}

							// Relies on the column order of FindUnclassifiedPoints: tile x, tile
							// y, x0, x1, y0, y1.
							var tileX = reader.GetInt32(0);
							var tileY = reader.GetInt32(1);

							var x0 = reader.GetInt32(2);
							var x1 = reader.GetInt32(3);
							var y0 = reader.GetInt32(4);
							var y1 = reader.GetInt32(5);

							var tilePoint = new Point(tileX, tileY);
							// Width and height are end minus start. For example, x0=10 and x1=25
							// give a width of 15.
							var bounds = new Rectangle(x0, y0, x1 - x0, y1 - y0);
							var region = stitchInformation.GetImageRegion(tilePoint, bounds);
							buffer.Add(region, 1);

							doneTiles.Add(tilePoint);

							// Counts distinct tiles seen, minus the one still in progress. The 3rd
							// tile of 10 reports 20%.
							var progress = ((doneTiles.Count - 1) * 100) / tileCount;
							messageDisplayer.SetBusyProgress(progress);
						}
					}

					buffer.Flush();
				}
			}
			catch
			{
				if (Directory.Exists(tempDirectoryWhileGenerating))
				{
					Directory.Delete(tempDirectoryWhileGenerating, recursive: true);
				}
				throw;
			}
			finally
			{
				// The connection comes from the out parameter and is disposed apart from the
				// context.
				connection?.Dispose();
				messageDisplayer.CloseBusyMessage();
			}

			Directory.Move(tempDirectoryWhileGenerating, _pyramidDataPaths.PathToUnclassifiedLayerPyramid());
		}
	}
}
