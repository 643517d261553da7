/*
 * Rebuilds the whole-sample modal mineralogy in a measurement database by summing pixel areas per
 * compositional range. RecalculateModalMineralogyForWholeSample connects to the database and takes
 * its first tile set. It then sums areas from grains whose particle has no stored status, finds or
 * creates the bulk region of interest, and queues removal of that region's old records. Finally it
 * writes one record per range. A single SaveChanges at the end of SaveModalData persists both the
 * queued removals and the new records, so these calls must run in this order on the same context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.NanoMineral.Database;
using Nano.Utils.Common;
using NanoMineralModel.MineralDatabase;
using Nano.Data.Import;

namespace NanoAppLib.Classification
{
    public class ModalMineralogyCalculator
    {
        private readonly IXRayDbContextFactoryFactory xRayDbContextFactoryFactory;

        public ModalMineralogyCalculator(IXRayDbContextFactoryFactory xRayDbContextFactoryFactory)
        {
            this.xRayDbContextFactoryFactory = xRayDbContextFactoryFactory;
        }

        // Summing area under roi will give the Modal Mineral Results for whole sample.
        public void RecalculateModalMineralogyForWholeSample(string dataFolder)
        {
            RetryStrategySettings retryStrategySettings = null;
            var contextFactory = xRayDbContextFactoryFactory.CreateFactoryForMeasurementDb(dataFolder, retryStrategySettings);
            using (var context = contextFactory.Connect(DbConnectMode.NoSchemaPatch))
            {
                // Only the first tile set is used, and First throws if the database holds none.
                var tileset = context.TileSets.First();
                var tilesetId = tileset.Id;
                var modalMinRecordsByCompositionalRangeId = BundleModalMinRecordsByCompositionalRange(context, tilesetId);
                var overallSampleRoi = SetupBulkROIAndClearOldData(context, tilesetId);
                SaveModalData(context, tilesetId, overallSampleRoi, modalMinRecordsByCompositionalRangeId);
            }
        }

        /// <summary>
        /// Pairs a loaded compositional range with the total pixel area of its non-rejected grains.
        /// </summary>
        private class ModalMineralogyForCompositionalRange
        {
            public CompositionalRange CompositionalRange { get; }
            public double SummedPixelArea { get; private set; }

            public ModalMineralogyForCompositionalRange(CompositionalRange compositionalRange, double summedPixelArea)
            {
                CompositionalRange = compositionalRange;
                SummedPixelArea = summedPixelArea;
            }
        }

        private Dictionary<Guid, double> GetModalMinRecordsForNonRejectedGrains(IXRayDbContext context, Guid tilesetId)
        {
            var modalMinRecords = context.ModalMinRecords;
            // A particle with no stored status counts as not rejected, so any status string
            // excludes the records of all its grains.
            var notRejectedModalMinRecords = modalMinRecords.Where(mmr => mmr.Grain.Particle.StatusStoredAsString == null);
            // Groups by range and sums areas: records of 3 and 5 pixels in one range give that
            // range 8, and a range with no surviving records gets no entry.
            var modalMinRecordsByCompositionalRange =
                notRejectedModalMinRecords.GroupBy(mmr => mmr.CompositionalRangeId).Select(mmr => new { CompositionalRangeId = mmr.Key, SumArea = mmr.Sum(b => b.PixelArea) });
            return modalMinRecordsByCompositionalRange.ToList().ToDictionary(mm => mm.CompositionalRangeId, mm => mm.SumArea);
        }

        private Dictionary<Guid, ModalMineralogyForCompositionalRange> BundleModalMinRecordsByCompositionalRange(IXRayDbContext context, Guid tilesetId)
        {
            Dictionary<Guid, double> modalMinRecordsByCompositionalRangeId = GetModalMinRecordsForNonRejectedGrains(context, tilesetId);
            var modalMineralogyPerRange = new Dictionary<Guid, ModalMineralogyForCompositionalRange>();
            foreach (var modalMinCompositionalRangeRecord in modalMinRecordsByCompositionalRangeId)
            {
                var rawCompositionalRangeGuid = modalMinCompositionalRangeRecord.Key;
                double summedPixelArea = modalMinCompositionalRangeRecord.Value;

                // Runs one query per range, and First throws if a grouped range id has no matching
                // CompositionalRange row.
                var compositionalRange = context.CompositionalRanges.First(c => c.Id == rawCompositionalRangeGuid);
                modalMineralogyPerRange.Add(rawCompositionalRangeGuid, new ModalMineralogyForCompositionalRange(compositionalRange, summedPixelArea));
            }
            return modalMineralogyPerRange;
        }

        private RegionOfInterest SetupBulkROIAndClearOldData(IXRayDbContext context, Guid tilesetId)
        {
            var existingSampleBulkRoi =
                context.RegionsOfInterest.FirstOrDefault(
                    roi => roi.TileSetId == tilesetId && roi.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode);
            // If there's no existing bulk ROI, create one - but otherwise scrub out any previous calcs.
            if (existingSampleBulkRoi == null)
            {
                // Saved at once, so the region exists in the database before SaveModalData adds
                // records that point to it.
                var bulkRoi = new RegionOfInterest(tilesetId, new Rectangle());
                context.RegionsOfInterest.Add(bulkRoi);
                context.SaveChanges();
                return bulkRoi;
            }

            // Scrub out previous calcs
            var alreadyCalculatedModalMineralogy = context.RoiModalMinRecords.Where(record => record.RegionOfInterestId == existingSampleBulkRoi.Id);
            if (alreadyCalculatedModalMineralogy != null)
            {
                // Removal is only tracked here, and nothing is deleted until SaveModalData calls
                // SaveChanges.
                foreach (var oldRecord in alreadyCalculatedModalMineralogy)
                {
                    context.RoiModalMinRecords.Remove(oldRecord);
                }
            }
            return existingSampleBulkRoi;
        }

        private void SaveModalData(IXRayDbContext context, Guid tilesetId, RegionOfInterest bulkRoi, Dictionary<Guid, ModalMineralogyForCompositionalRange> CompRangeModalData)
        {
            var recordsToSave = new List<ModalMinRoiRecord>();
            foreach (var CompRangeArea in CompRangeModalData)
            {
                var mineralogy = CompRangeArea.Value;
                // Each record is keyed by the range's encompassing solid solution plus the range
                // itself, and is tied to the bulk region with the summed area.
                recordsToSave.Add(new ModalMinRoiRecord(tilesetId, new SolidSolutionCompositionalRangeId(mineralogy.CompositionalRange.EncompassingSolidSolution, mineralogy.CompositionalRange), bulkRoi, mineralogy.SummedPixelArea));
            }
            context.RoiModalMinRecords.AddRange(recordsToSave);
            // Persists the queued removals of old records together with these new ones.
            context.SaveChanges();
        }
    }
}
