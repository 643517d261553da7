/*
 * The factory returns an Autofac Owned wrapper, so the caller disposes it to release the data it
 * gets; the data classifies a pixel per point.
 */
using System.Drawing;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;

namespace Rendario.Applications.NanoMineral.BasicTypes.Classification
{
    public delegate Owned<ISpatialXRayData> SpatialXRayDataFactory();

    public interface ISpatialXRayData
    {
        PixelClassification GetClassificationResultAtPoint(Point coordinate);
    }
}
