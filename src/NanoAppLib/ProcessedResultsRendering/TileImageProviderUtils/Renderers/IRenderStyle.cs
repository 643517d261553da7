/*
 * Declares one operation that draws into an output bitmap.
 */
using System.Drawing;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public interface IRenderStyle
    {
        void Render(Bitmap output);
    }
}
