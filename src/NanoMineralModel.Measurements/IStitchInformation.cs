using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Measurements
{
    /// <summary>How the measurement's tiles are stitched into one image.</summary>
    public interface IStitchInformation
    {
        Size StitchedImageSize { get; }
        IReadOnlyDictionary<int, Rectangle> TilesById { get; }
        IImageRegion GetImageRegion(Point tile, Rectangle boundsInTile);
    }
}
