// Stand-in for the product's porosity image generator (an image-processing algorithm that would outgrow its callers).
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace ImageProcessing.ParticleProcessing
{
    public class PorosityImageGenerator : IPorosityImageGenerator
    {
    }
}
