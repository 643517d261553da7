using System.IO;

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    /// <summary>A loaded measurement: the data folder that holds its database and results.</summary>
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

        /// <summary>The folder of the processed results (pyramids).</summary>
        public static string PyramidFolder(this IMeasurementDataSource measurementDataSource) =>
            Path.Combine(measurementDataSource.DataFolder.Replace('\\', Path.DirectorySeparatorChar), "data-results");
    }
}

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    /// <summary>The measurement data that classification works on.</summary>
    public interface IMeasurementData
    {
    }
}
