/*
 * Takes a snapshot at construction of a measurement database's description, start time, pixel
 * spacing and extent, read from the first tile set in the context. It also counts every row in
 * MeasuredPoints. First throws when the context has no tile set.
 */
using System;
using System.Linq;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.Reporting
{
    public class MeasurementSummary
    {
        public MeasurementSummary(IXRayDbContext context)
        {
            var tileSet = context.TileSets.First();
            Description = tileSet.Description;
            MeasurementStartTime = tileSet.MeasurementStartTime;
            PixelSpacingMicrons = tileSet.BsePixelSpacingMicrons;
            WidthMicrons = tileSet.TotalHorizontalMicrons;
            HeightMicrons = tileSet.TotalVerticalMicrons;
            MeasuredPoints = context.MeasuredPoints.LongCount();
        }

        public string Description { get; }
        public DateTime? MeasurementStartTime { get; }
        public double PixelSpacingMicrons { get; }
        public double? WidthMicrons { get; }
        public double? HeightMicrons { get; }
        public long MeasuredPoints { get; }
    }
}
