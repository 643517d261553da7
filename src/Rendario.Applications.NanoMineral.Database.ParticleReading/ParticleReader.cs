/*
 * Reads every particle, with its porosity, from the measurement database in the folder of the
 * given path. The context opens read-only without migration, and AsNoTracking with ToList
 * materialises the list before the context is disposed, so the particles remain usable afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace Rendario.Applications.NanoMineral.Database.ParticleReading
{
    public class ParticleReader
    {
        private readonly IXRayDbContextFactoryFactory _xrayDbContextFactoryFactory;
        private readonly string _databasePath;

        public ParticleReader(IXRayDbContextFactoryFactory xrayDbContextFactoryFactory, string databasePath)
        {
            _xrayDbContextFactoryFactory = xrayDbContextFactoryFactory;
            // Backslashes become the platform separator so Path.GetDirectoryName can split
            // Windows-style paths on any system.
            _databasePath = databasePath.Replace('\\', Path.DirectorySeparatorChar);
        }

        public IList<Particle> ReadAllParticlesAndDetachFromContext()
        {
            using (var db = (XRayDbContext)_xrayDbContextFactoryFactory.CreateFactoryForMeasurementDb(Path.GetDirectoryName(_databasePath)).Connect(DbConnectMode.ReadOnLyNoMigration))
            {
                return db.Particles.Include(p => p.Porosity).AsNoTracking().ToList();
            }
        }
    }
}
