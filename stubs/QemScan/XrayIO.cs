// Stand-in for the instrument's x-ray spectra file reader: reads the simplest text form,
// one spectrum a line.
using System.IO;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;

namespace QemScan.SampleMeasurement
{
    public class XrayIO : IXrayIO
    {
        public int SpectraCount { get; private set; }

        public bool OpenForReading(string filename)
        {
            if (!File.Exists(filename))
            {
                return false;
            }
            SpectraCount = File.ReadLines(filename).Count(line => line.Trim().Length > 0);
            return true;
        }

        public void Dispose()
        {
        }
    }
}
