/*
 * Recomputes elemental deportment for a tile set and replaces the stored per-range deportment
 * rows. The database is first migrated to the latest schema. The bulk modal mineralogy is then
 * loaded and converted to mineral weights, and the deportment factory spreads each element across
 * compositional ranges. The results are flattened into one row per element and range and written
 * inside a transaction, after every existing row is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.Database;
using NanoMineralModel.MineralDatabase;
using NanoMineralModel.SampleProperties;
using Nano.Utils.Common;

namespace NanoAppLib.Classification
{
    public class SampleDeportmentCalculator
    {
        private readonly IXRayDbContextFactoryFactory xRayDbContextFactoryFactory;
        private readonly IElementalDeportmentFactory deportmentFactory;

        public SampleDeportmentCalculator(IXRayDbContextFactoryFactory xRayDbContextFactoryFactory,
            IElementalDeportmentFactory deportmentFactory)
        {
            this.xRayDbContextFactoryFactory = xRayDbContextFactoryFactory;
            this.deportmentFactory = deportmentFactory;
        }

        public void RecalculateDeportmentForWholeSample(string datafolder, Guid tileSetId,
            IMineralDatabase mineralDatabase)
        {
            // Retry settings passed to the database factory: seven retries, one second apart.
            var retrySettings = new RetryStrategySettings {RetryCount = 7, RetryInterval = TimeSpan.FromSeconds(1)};
            var writingFactory = xRayDbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(datafolder,
                retrySettings);
            // The schema is brought up to date here, so the later connection can open with
            // NoSchemaPatch.
            writingFactory.MigrateToLatest();
                var factory = new BulkMIneralogyFactory(writingFactory, mineralDatabase, tileSetId);
                var modalMineralogyFromDatabase = factory.LoadBulkModalMineralogyFromDatabase();
                var bulkMineralResultByWeight =
                    new BulkMineralWeight(modalMineralogyFromDatabase, mineralDatabase);
                var calcedDeport = deportmentFactory.CalculateFullDeportment(
                    bulkMineralResultByWeight);

                // Flattens to one row per element and range, keyed by atomic number and range; two
                // elements each found in three ranges give six rows.
                var preppedSampleDeportment = calcedDeport.SelectMany(d => d.Deportment.Select(dv =>
                    new CompositionalRangeDeportment(tileSetId, d.Element.AtomicNumber,
                        dv.Key.Id.CompositionalRange, dv.Value)));
                using (var context = writingFactory.Connect(DbConnectMode.NoSchemaPatch))
                using (var transaction = context.OpenConnectionAndBeginTransaction())
                {
                    // Every deportment row is removed, not only this tile set's, and the first
                    // SaveChanges flushes the deletes before the inserts are added.
                    foreach (var existingDeportment in context.CompositionalRangeDeportment)
                    {
                        context.CompositionalRangeDeportment.Remove(existingDeportment);
                    }
                    context.SaveChanges();
                    context.CompositionalRangeDeportment.AddRange(preppedSampleDeportment);
                    context.SaveChanges();
                    // The deletes and inserts commit together, and if anything throws before this
                    // point the transaction is not committed.
                    transaction.Commit();
                }
        }
    }
}
