using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Measurements
{
    public interface IStitchInformation
    {
        Size StitchedImageSize { get; }
        IReadOnlyDictionary<int, Rectangle> TilesById { get; }
        IImageRegion GetImageRegion(Point tile, Rectangle boundsInTile);
    }
}
