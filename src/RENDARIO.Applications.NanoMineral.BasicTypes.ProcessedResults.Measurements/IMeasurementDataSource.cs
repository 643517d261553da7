/*
 * Describes where a measurement's data lives and adds helpers: Guid returns the tile set id, and
 * PyramidFolder appends "data-results" to the data folder after turning backslashes into the
 * platform's separator.
 */
using System.IO;

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    public interface IMeasurementDataSource
    {
        string DataFolder { get; }
        System.Guid TileSetId { get; }
        string XRayFile { get; }
        void Initialize();
    }

    public static class MeasurementDataSourceExtensions
    {
        public static System.Guid Guid(this IMeasurementDataSource measurementDataSource) => measurementDataSource.TileSetId;

        public static string PyramidFolder(this IMeasurementDataSource measurementDataSource) =>
            Path.Combine(measurementDataSource.DataFolder.Replace('\\', Path.DirectorySeparatorChar), "data-results");
    }
}

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    public interface IMeasurementData
    {
    }
}
