/*
 * An image region is a bounding rectangle plus segments, each a rectangle with an optional mask;
 * UpdateQueue tests pixels segment by segment with Contains.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IImageRegion
    {
        Rectangle Bounds { get; }
        IReadOnlyList<RegionSegment> Segments { get; }
    }

    public class ImageRegion : IImageRegion
    {
        public ImageRegion(Rectangle region, IEnumerable<RegionSegment> segments)
        {
            Bounds = region;
            // ToList takes a copy, so a lazy sequence is evaluated once; Bounds is stored as given
            // and is not checked against the segments.
            Segments = segments.ToList();
        }

        public ImageRegion(Point point)
            : this(new Rectangle(point, new Size(1, 1)), new[] { new RegionSegment(new Rectangle(point, new Size(1, 1)), null) })
        {
        }

        public Rectangle Bounds { get; }
        public IReadOnlyList<RegionSegment> Segments { get; }
    }

    // A rectangle of the image and its mask, indexed [row, column, 0] from the rectangle's corner; no mask means all of it.
    public class RegionSegment
    {
        public RegionSegment(Rectangle region, byte[,,] mask)
        {
            Region = region;
            Mask = mask;
        }

        public Rectangle Region { get; }
        public byte[,,] Mask { get; }

        public bool Contains(int x, int y)
        {
            // Region.Contains guards the mask index, which counts from the rectangle's corner: for
            // Region (10, 20, 4, 3), the point (12, 21) reads Mask[1, 2, 0].
            return Region.Contains(x, y) && (Mask == null || Mask[y - Region.Top, x - Region.Left, 0] != 0);
        }
    }
}
