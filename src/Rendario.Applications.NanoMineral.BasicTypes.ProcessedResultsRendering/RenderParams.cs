/*
 * Bundles one draw request: the source rectangle to read, the destination rectangle to fill, and
 * the GDI+ Graphics to draw on.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering
{
    public class RenderParams
    {
        public RenderParams(Rectangle sourceArea, Rectangle destinationArea, Graphics graphics)
        {
            SourceArea = sourceArea;
            DestinationArea = destinationArea;
            Graphics = graphics;
        }

        public Rectangle SourceArea { get; }
        public Rectangle DestinationArea { get; }
        public Graphics Graphics { get; }
    }
}
