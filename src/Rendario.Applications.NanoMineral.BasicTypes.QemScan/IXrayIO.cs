using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.QemScan
{
    /// <summary>Reads the x-ray spectra file of a measurement.</summary>
    public interface IXrayIO : IDisposable
    {
        bool OpenForReading(string filename);
        int SpectraCount { get; }
    }
}
