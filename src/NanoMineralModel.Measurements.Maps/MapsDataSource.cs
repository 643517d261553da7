/*
 * Finds a Maps tileset's measurement data folder from the project file path. On request, it also
 * resolves the tile set id that the measurement database stores for the tileset's external guid.
 * TileSetId stays Guid.Empty until Initialize has run, so Initialize must be called before that id
 * is read.
 */
using System;
using System.IO;
using System.Linq;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;

namespace NanoMineralModel.Measurements.Maps
{
    // A tileset of a Maps project; its data folder is `<project> Data/<tileset guid>` beside the project file.
    public class MapsDataSource : IMeasurementDataSource
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;

        public MapsDataSource(string mapsProjectFile, Guid externalTileSetGuid, IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            ExternalTileSetGuid = externalTileSetGuid;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            DataFolder = GetDataFolder(mapsProjectFile, externalTileSetGuid.ToString(), dbContextFactoryFactory);
        }

        public Guid ExternalTileSetGuid { get; }
        public string DataFolder { get; }
        public Guid TileSetId { get; private set; }
        public string XRayFile => Path.Combine(DataFolder, DbConnectionExtensions.XrayFileName);

        /// <summary>
        /// Backslashes become the platform separator first, so Proj\Run1.maps with guid g gives
        /// Proj, then "Run1 Data", then g, joined with the platform's separator.
        /// </summary>
        public static string GetDataFolder(string mapsProjectFile, string tileSetGuid, IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            var projectFile = mapsProjectFile.Replace('\\', Path.DirectorySeparatorChar);
            return Path.Combine(Path.GetDirectoryName(projectFile), Path.GetFileNameWithoutExtension(projectFile) + " Data", tileSetGuid);
        }

        public void Initialize()
        {
            using (var db = _dbContextFactoryFactory.CreateFactoryForMeasurementDb(DataFolder).Connect())
            {
                // Single throws when the lookup table holds no row, or more than one row, for the
                // external guid.
                TileSetId = db.TileSetIdLookup.Single(l => l.ExternalId == ExternalTileSetGuid).TileSet_Id;
            }
        }
    }
}
