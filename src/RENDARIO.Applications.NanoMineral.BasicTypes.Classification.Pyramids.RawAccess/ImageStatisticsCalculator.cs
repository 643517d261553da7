/*
 * Samples a rectangle of a BSE pyramid and of one pyramid per compositional range. For each range
 * it builds a histogram of the BSE values found where that range is present. Sampling moves in
 * power-of-two steps, and each sample carries the area of its block inside the region, so totals
 * are in full-resolution pixels whatever the step. Ranges whose pyramid is null are dropped at
 * construction, and ranges with no samples are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using NanoMineralModel.Classification.Pyramids.RawAccess;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess
{
    // One compositional range in a region: its share of the region (255: all of it) and the BSE values under it,
    // counted in full-resolution pixels (so the histogram's total is the range's pixel area).
    public class ImageRegionStatistics
    {
        public ImageRegionStatistics(int value, Histogram8Bit bseHistogram)
        {
            Value = value;
            BseHistogram = bseHistogram;
        }

        public int Value { get; }
        public Histogram8Bit BseHistogram { get; }
        public long PixelArea => BseHistogram.Counts.Sum();
    }

    public class ImageStatisticsCalculator
    {
        private readonly IReadOnlyDictionary<SolidSolutionCompositionalRangeId, IRawPyramidAccess> _compositionPyramids;
        private readonly IRawPyramidAccess _bsePyramid;

        public ImageStatisticsCalculator(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, IRawPyramidAccess> compositionPyramids, IRawPyramidAccess bsePyramid)
        {
            _compositionPyramids = compositionPyramids.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value);
            _bsePyramid = bsePyramid;
        }

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetStatisticsForRegion(Rectangle region, int pyramidDetailLevelReduction,
            IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            // pyramidDetailLevelReduction 2 gives step 4; negative reductions count as 0, which
            // gives step 1.
            var step = 1 << Math.Max(0, pyramidDetailLevelReduction);
            var histograms = _compositionPyramids.Keys.ToDictionary(k => k, k => new Histogram8Bit());
            // each sample stands for the part of its step x step block inside the region
            long area = 0;
            for (var y = region.Top; y < region.Bottom; y += step)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation yields null rather than partial histograms, so callers have to
                    // check for it.
                    return null;
                }
                var height = Math.Min(step, region.Bottom - y);
                for (var x = region.Left; x < region.Right; x += step)
                {
                    // Blocks at the right and bottom edges are clipped, so a region 10 wide with
                    // step 4 uses widths 4, 4 and 2.
                    var weight = Math.Min(step, region.Right - x) * height;
                    area += weight;
                    var point = new Point(x, y);
                    var bse = _bsePyramid.GetValueAtPoint(point);
                    // A range counts as present wherever its pyramid value is above zero; a point
                    // in several ranges adds its weight to each of them.
                    foreach (var pyramid in _compositionPyramids.Where(p => p.Value.GetValueAtPoint(point) > 0))
                    {
                        histograms[pyramid.Key].Counts[bse] += weight;
                    }
                }
                // Progress is reported after each band of rows; the last band reaches exactly 100
                // because its height is clipped to the region's bottom.
                progressDisplay?.UpdateProgress(100.0 * (y - region.Top + height) / region.Height);
            }
            // Value is the range's share of the sampled area scaled to 255, so 1200 of 4800 pixels
            // gives 63.75, which becomes 64.
            return histograms.Where(h => h.Value.Counts.Any(c => c > 0)).ToDictionary(h => h.Key,
                h => new ImageRegionStatistics((int)Math.Round(255.0 * h.Value.Counts.Sum() / area), h.Value));
        }
    }
}
