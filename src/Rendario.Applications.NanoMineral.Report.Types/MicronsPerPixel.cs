using Nano.Report.Types;

namespace Rendario.Applications.NanoMineral.Report.Types
{
    /// <summary>The size of a pixel, in microns.</summary>
    public class MicronsPerPixel : StronglyTypedDouble<MicronsPerPixel>
    {
    }
}
