/*
 * Bundles a migration task with the X-ray database context factory and tile layer it belongs to.
 * All three are read-only properties set once in the constructor. Dispose leaves them untouched,
 * so the task and factory stay owned by whoever created them.
 */
using System;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;

namespace NanoAppLib
{
    public sealed class EdsLayerMigration : IDisposable
    {
        public Task MigrationTask { get; }
        public IXRayDbContextFactory XrayDbContextFactory { get; }
        public TileLayer MapsTileLayer { get; }

        public EdsLayerMigration(Task migrationTask, IXRayDbContextFactory xrayDbContextFactory, TileLayer mapsTileLayer)
        {
            MigrationTask = migrationTask;
            XrayDbContextFactory = xrayDbContextFactory;
            MapsTileLayer = mapsTileLayer;
        }

        public void Dispose()
        {
        }
    }
}
