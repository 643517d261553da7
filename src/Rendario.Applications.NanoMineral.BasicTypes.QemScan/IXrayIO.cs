/*
 * Disposable X-ray file reader: open by name, then read the spectra count.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.QemScan
{
    public interface IXrayIO : IDisposable
    {
        bool OpenForReading(string filename);
        int SpectraCount { get; }
    }
}
