/*
 * Treats a particle as an edge particle when its bounds intersect some tile in the stitch
 * information and reach or pass any side of that tile, for example bounds.Left <= tile.Left; a
 * particle that intersects no tile never counts.
 */
using System.Linq;
using NanoMineralModel.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.Models;

namespace ImageProcessing.ParticleProcessing.EdgeParticles
{
    public class EdgeParticleCalculator
    {
        private readonly IStitchInformation _stitchInformation;

        public EdgeParticleCalculator(IStitchInformation stitchInformation)
        {
            _stitchInformation = stitchInformation;
        }

        public bool IsEdgeParticle(Particle particle)
        {
            var bounds = particle.Bounds;
            return _stitchInformation.TilesById.Values.Any(tile => tile.IntersectsWith(bounds) &&
                (bounds.Left <= tile.Left || bounds.Top <= tile.Top || bounds.Right >= tile.Right || bounds.Bottom >= tile.Bottom));
        }
    }
}
