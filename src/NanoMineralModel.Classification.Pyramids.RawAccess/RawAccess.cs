/*
 * Read access to an image pyramid's pixel bytes, tile by tile, as a region histogram, or one point
 * at a time. The factory's Create wraps a pyramid description in a new RawPyramidAccess, which the
 * caller disposes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification.Pyramids.RawAccess
{
    public interface IRawPyramidAccessFactory
    {
        IRawPyramidAccess Create(IPyramidInfo pyramidInfo);
    }

    public interface IRawPyramidAccess : IDisposable
    {
        IEnumerable<float> GetDataByTiles();
        Histogram8Bit GetHistogram(IImageRegion region);
        byte GetValueAtPoint(Point coordinate);
    }

    public class RawPyramidAccessFactory : IRawPyramidAccessFactory
    {
        public IRawPyramidAccess Create(IPyramidInfo pyramidInfo) => new RawPyramidAccess(pyramidInfo);
    }
}
