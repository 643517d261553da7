/*
 * Two-step tile rendering: a renderer is configured for display options and one tile's level,
 * column and row, returning a callback that lists required files and renders bitmaps into an
 * output.
 */
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils
{
    public interface ITileRenderer
    {
        ITileRenderCallback ConfigureRenderCallback(DisplayOptions displayOptions,int level, int column, int row);
    }

    public interface ITileRenderCallback
    {
        IEnumerable<Tuple<string, int>> FilesRequired { get; }
        void Render(IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output);
    }
}
