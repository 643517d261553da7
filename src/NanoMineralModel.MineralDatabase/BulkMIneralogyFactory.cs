/*
 * Loads a tile set's bulk results from its X-ray database. These are elemental deportment,
 * deferred particle and grain loaders, and the modal mineralogy of the whole-measurement region of
 * interest. Every query is filtered by the tile set id given at construction, and the direct reads
 * each open their own connection in NoSchemaPatch mode. When no deportment is stored for the tile
 * set, it is computed instead from the modal mineralogy converted to mineral weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nano.Utils.Common.QSUtils;
using NanoMineralModel.Reporting;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using NanoMineralModel.SampleProperties;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Reports;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.MineralDatabase
{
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

        public BulkMIneralogyFactory(IXRayDbContextFactory dbContextFactory, IMineralDatabase mineralDatabase, Guid tileSetId, Func<IXrayIO> xrayIoFactory, IFileSystem fileSystem, string sumSpectrumFileExtension)
            : this(dbContextFactory, mineralDatabase, tileSetId)
        {
        }

        public Dictionary<QSElement, ElementalDeportment> LoadBulkDeportmentFromDatabase(IElementalDeportmentFactory elementalDeportmentFactory, CancellationTokenSource cancellationTokenSource)
        {
            List<CompositionalRangeDeportment> rows;
            using (var db = _dbContextFactory.Connect(DbConnectMode.NoSchemaPatch))
            {
                // ToList runs the query while the connection is still open, because the rows are
                // used after it is disposed.
                rows = db.CompositionalRangeDeportment.Where(d => d.TileSetId == _tileSetId).ToList();
            }
            // With no stored rows, the fallback reads the modal mineralogy on a fresh connection
            // and keys each computed deportment by its element.
            if (!rows.Any())
            {
                return elementalDeportmentFactory.CalculateFullDeportment(new BulkMineralWeight(LoadBulkModalMineralogyFromDatabase(), _mineralDatabase)).ToDictionary(d => d.Element);
            }
            // Rows are grouped by atomic number, and each group's element is taken from index
            // atomicNumber - 1, so atomic number 26 reads entry 25. Each element maps the database
            // entries whose compositional range has a row in its group, and each entry takes the
            // Value of its first matching row.
            return rows.GroupBy(d => d.AtomicNumber).ToDictionary(g => QSPeriodicTable.Elements[g.Key - 1], g => new ElementalDeportment(QSPeriodicTable.Elements[g.Key - 1],
                _mineralDatabase.Entries.Where(e => g.Any(d => d.CompositionalRangeId == e.Id.CompositionalRange?.Id))
                    .ToDictionary(e => e, e => g.First(d => d.CompositionalRangeId == e.Id.CompositionalRange.Id).Value)));
        }

        /// <summary>
        /// The query is not run here; DeferredDatabaseLoader runs it when its rows are first read
        /// and checks the token only at that point.
        /// </summary>
        public IDeferredDatabaseParticleLoader LoadParticles(CancellationTokenSource cancellationTokenSource) =>
            new DeferredDatabaseLoader<Particle>(_dbContextFactory, db => db.Particles.Where(p => p.TileSetId == _tileSetId), cancellationTokenSource.Token);

        /// <summary>
        /// Grains are selected through the tile set of their parent particle.
        /// </summary>
        public IDeferredDatabaseGrainLoader LoadGrains(CancellationTokenSource cancellationTokenSource) =>
            new DeferredDatabaseLoader<Grain>(_dbContextFactory, db => db.Grains.Where(g => g.Particle.TileSetId == _tileSetId), cancellationTokenSource.Token);

        public BulkMineralArea LoadBulkModalMineralogyFromDatabase()
        {
            using (var db = _dbContextFactory.Connect(DbConnectMode.NoSchemaPatch))
            {
                // When the tile set has no whole-measurement region of interest, the result is
                // built from an empty record list.
                var roi = db.RegionsOfInterest.FirstOrDefault(r => r.TileSetId == _tileSetId && r.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode);
                var records = roi?.ModalMinRecords ?? new List<ModalMinRoiRecord>();
                // The conversion runs inside the using block, so the records are read while the
                // context is still open.
                return BulkMineralArea.FromRoiRecords(records, _mineralDatabase);
            }
        }
    }
}
