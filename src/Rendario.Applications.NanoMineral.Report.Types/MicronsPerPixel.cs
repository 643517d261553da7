/*
 * Gives a pixel resolution its own StronglyTypedDouble type, adding no members.
 */
using Nano.Report.Types;

namespace Rendario.Applications.NanoMineral.Report.Types
{
    public class MicronsPerPixel : StronglyTypedDouble<MicronsPerPixel>
    {
    }
}
