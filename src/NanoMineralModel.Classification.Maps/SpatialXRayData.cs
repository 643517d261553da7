/*
 * Looks up the pixel classification at an image point, opening a read-only database connection
 * without migration on every call. A measured point matches when the coordinate lies in its
 * rectangle and, if the point has a compressed mask, inside the decompressed mask as well. The
 * first match's classification is returned, or null when no point or classification matches.
 * Dispose releases only the X-ray IO it was given.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Maps
{
    public class SpatialXRayData : ISpatialXRayData, IDisposable
    {
        private readonly IXRayDbContextFactory _dbContextFactory;
        private readonly IXrayIO _xrayIO;
        private readonly Guid _tileSetId;

        public SpatialXRayData(IXRayDbContextFactory dbContextFactory, IXrayIO xrayIO, Guid tileSetId)
        {
            _dbContextFactory = dbContextFactory;
            _xrayIO = xrayIO;
            _tileSetId = tileSetId;
        }

        public PixelClassification GetClassificationResultAtPoint(Point coordinate)
        {
            using (var db = (XRayDbContext)_dbContextFactory.Connect(DbConnectMode.ReadOnLyNoMigration))
            {
                // Bounds are half-open: a point with Left 0 and Right 16 covers X 0 to 15, not 16.
                var point = db.MeasuredPoints
                    .Where(p => p.TileSetId == _tileSetId && p.Left <= coordinate.X && coordinate.X < p.Right && p.Top <= coordinate.Y && coordinate.Y < p.Bottom)
                    .AsEnumerable()
                    .FirstOrDefault(p => p.RepresentedRegionMask == null ||
                                         new RegionSegment(p.RepresentedRegion, XrayMaskFactory.DecompressRepresentedRegionMask(p.RepresentedRegionMask, p.RepresentedRegion)).Contains(coordinate.X, coordinate.Y));
                return point == null ? null : db.PixelClassifications.FirstOrDefault(c => c.MeasuredPointId == point.Id);
            }
        }

        public void Dispose()
        {
            _xrayIO.Dispose();
        }
    }
}
