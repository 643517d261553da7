/*
 * Loads the modal mineralogy of one region of interest of a measurement as a complete
 * CalculationSet, adding its elemental deportment on request. The database is opened in
 * ReadOnLyNoMigration mode through the data source's folder. The region is found by the data
 * source's tile set id and the ROI number.
 */
using System.Drawing;
using System.Linq;
using NanoMineralModel.SampleProperties;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.Reporting
{
    public interface IMineralogyLoader
    {
        CalculationSet LoadIndividualMineralogyResults(IMeasurementDataSource measurementDataSource, int roiNumber, Rectangle? region, IMineralDatabase mineralDatabase, bool includeDeportment);
    }

    public class MineralogyLoader : IMineralogyLoader
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly IElementalDeportmentFactory _elementalDeportmentFactory;

        public MineralogyLoader(IXRayDbContextFactoryFactory dbContextFactoryFactory, IElementalDeportmentFactory elementalDeportmentFactory)
        {
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _elementalDeportmentFactory = elementalDeportmentFactory;
        }

        public CalculationSet LoadIndividualMineralogyResults(IMeasurementDataSource measurementDataSource, int roiNumber, Rectangle? region, IMineralDatabase mineralDatabase, bool includeDeportment)
        {
            using (var db = _dbContextFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect(DbConnectMode.ReadOnLyNoMigration))
            {
                // For MapsDataSource this id is set only by Initialize, which must have run before
                // this call.
                var tileSetId = measurementDataSource.TileSetId;
                var roi = db.RegionsOfInterest.FirstOrDefault(r => r.TileSetId == tileSetId && r.RoiNumber == roiNumber);
                // && binds before ||, so the rectangle is compared only when a region is given,
                // and short-circuiting guarantees roi is not null for the later tests. Null is
                // returned for a missing ROI, a mismatched rectangle, or an ROI without modal
                // records.
                if (roi == null || region.HasValue && roi.Rectangle != region.Value || !roi.ModalMinRecords.Any())
                {
                    return null;
                }
                var area = BulkMineralArea.FromRoiRecords(roi.ModalMinRecords, mineralDatabase);
                // Deportment is computed from the area converted to mineral weights; when it is
                // not requested, it is null.
                var deportment = includeDeportment
                    ? _elementalDeportmentFactory.CalculateFullDeportment(new BulkMineralWeight(area, mineralDatabase)).ToDictionary(d => d.Element)
                    : null;
                return new CalculationSet(area, mineralDatabase, deportment, RegionOfInterest.BuildRoiName(roiNumber), roiNumber, true);
            }
        }
    }
}
