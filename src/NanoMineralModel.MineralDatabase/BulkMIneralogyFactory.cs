using System;
using System.Linq;
using NanoMineralModel.SampleProperties;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.MineralDatabase
{
    /// <summary>Loads a tileset's bulk mineralogy from its database.</summary>
    public class BulkMIneralogyFactory
    {
        private readonly IXRayDbContextFactory _dbContextFactory;
        private readonly IMineralDatabase _mineralDatabase;
        private readonly Guid _tileSetId;

        public BulkMIneralogyFactory(IXRayDbContextFactory dbContextFactory, IMineralDatabase mineralDatabase, Guid tileSetId)
        {
            _dbContextFactory = dbContextFactory;
            _mineralDatabase = mineralDatabase;
            _tileSetId = tileSetId;
        }

        /// <summary>The entire-measurement ROI's area of each compositional range of the mineral database.</summary>
        public BulkMineralArea LoadBulkModalMineralogyFromDatabase()
        {
            using (var db = _dbContextFactory.Connect(DbConnectMode.NoSchemaPatch))
            {
                var roi = db.RegionsOfInterest.FirstOrDefault(r => r.TileSetId == _tileSetId && r.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode);
                var records = roi?.ModalMinRecords ?? new System.Collections.Generic.List<ModalMinRoiRecord>();
                return new BulkMineralArea(_mineralDatabase.Entries
                    .Where(e => records.Any(r => r.CompositionalRangeId == e.Id.CompositionalRange?.Id))
                    .ToDictionary(e => e, e => records.Where(r => r.CompositionalRangeId == e.Id.CompositionalRange.Id).Sum(r => r.PixelArea)));
            }
        }
    }
}
