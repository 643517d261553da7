/*
 * Computes a normalised count-rate image and histogram from the classification database. It runs
 * RawSql.NormalizedSql and, for each row, reads a raw count rate, a bounding rectangle and an
 * optional compressed mask. The rate is rescaled linearly using the given minimum and maximum,
 * queued on the count-rate pyramid and added to the histogram. Progress is reported as a
 * percentage of the PixelClassification row count. The queue is flushed in finally, so rows
 * already read are written even if the query fails.
 */
using System;
using System.Data;
using System.Drawing;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib.Classification
{
    public class NormalisedImageGenerator : INormalisedImageGenerator
    {
        private readonly IMeasurementDataSource _measurementDataSource;

        public NormalisedImageGenerator(IMeasurementDataSource measurementDataSource)
        {
            _measurementDataSource = measurementDataSource;
        }

        public void GenerateNormalisedImages(IXRayDbContext dbContext, IProgressDisplay progressDisplay,
            Histogram countRateHistogram, double minCountRate, double maxCountRate, Size imageSize,
            IGrayScalePyramid countRatePyramid)
        {
            GenerateCountRateProgressState progressState = new GenerateCountRateProgressState();
            progressDisplay.SetProgressState(progressState);

            UpdateQueue<double> countRateQueue = new UpdateQueue<double>(countRatePyramid);
            try
            {
                // The null argument is passed straight to GetRowCount. The total only drives
                // progress reporting.
                long totalRowCount = dbContext.GetRowCount<PixelClassification>(null);

                using (IDbCommand dbCommand = dbContext.DbConnection.CreateCommand())
                {
                    dbCommand.CommandText = RawSql.NormalizedSql;

                    using (IDataReader results = dbCommand.ExecuteReader())
                    {
                        var count = 0;
                        while (results.Read())
                        {
                            // For example, min 10 and max 30 turn a raw 25 into 0.75. Results are
                            // not clamped, so a raw 35 gives 1.25. When max is not above min,
                            // every rate becomes 0 rather than dividing by zero.
                            var countRate = (maxCountRate > minCountRate)
                                ? (results.GetDouble(0) - minCountRate)/(maxCountRate - minCountRate)
                                : 0;
                            var left = results.GetInt32(1);
                            var top = results.GetInt32(2);
                            var right = results.GetInt32(3);
                            var bottom = results.GetInt32(4);

                            // Columns 3 and 4 are treated as right and bottom edges. For example,
                            // left 4 and right 10 give width 6.
                            var representedRegion = new Rectangle(left, top, right - left, bottom - top);
                            // Column 5 is DBNull when the row has no stored mask.
                            Byte[,,] regionMask = results[5] is DBNull
                                ? null
                                : XrayMaskFactory.DecompressRepresentedRegionMask((Byte[]) results[5],
                                    representedRegion);

                            IImageRegion sampleRegion = CreateImageRegionFromMask(representedRegion, regionMask);
                            countRateQueue.Add(sampleRegion, countRate);
                            count++;

                            // Skips progress when the table is empty, which avoids dividing by
                            // zero. Integer division rounds down, so 3 of 8 rows reports 37.
                            if (totalRowCount > 0)
                            {
                                progressDisplay.UpdateProgress(100*count/totalRowCount);
                            }

                            // The cast applies to countRate before the multiplication, so 0.75 is
                            // added as 191.25.
                            countRateHistogram.AddOne((float) countRate*255);
                        }
                    }
                }
            }
            finally
            {
                countRateQueue.Flush();
            }
        }

         /// <summary>
         /// Wraps the rectangle and its optional mask as a single segment covering the whole
         /// region.
         /// </summary>
         private static IImageRegion CreateImageRegionFromMask(Rectangle region, Byte[,,] regionMask)
         {
             return new ImageRegion(region, new[] { new RegionSegment(region, regionMask) });
         }
    }
}
