using System.Drawing;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;

namespace Rendario.Applications.NanoMineral.BasicTypes.Classification
{
    public delegate Owned<ISpatialXRayData> SpatialXRayDataFactory();

    /// <summary>The classification results of a measurement, by point.</summary>
    public interface ISpatialXRayData
    {
        PixelClassification GetClassificationResultAtPoint(Point coordinate);
    }
}
