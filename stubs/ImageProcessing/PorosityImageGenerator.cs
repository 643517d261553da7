// Stand-in for the product's porosity image generator:
// draws each pore pixel into the porosity pyramid.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace ImageProcessing.ParticleProcessing
{
    public class PorosityImageGenerator : IPorosityImageGenerator
    {
        public void GeneratePorosityImage(IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid, ICollection<Rectangle> roiRegions)
        {
            var queue = new UpdateQueue<double>(pyramid);
            foreach (var pore in porosity.Where(p => roiRegions == null || roiRegions.Any(r => r.Contains(p.X, p.Y))))
            {
                queue.Add(new ImageRegion(new Point(pore.X, pore.Y)), 1);
            }
            queue.Flush();
            progressDisplay?.UpdateProgress(100);
        }
    }
}
