/*
 * Runs a queue of render stages for one tile, chaining them through intermediate bitmaps. Each
 * stage except the last draws into a per-thread scratch buffer, which is then tagged with the
 * image type queued for that stage. The last stage draws straight into the caller's bitmap. Stages
 * fetch their inputs by type through GetRenderInputImages, which prefers buffers tagged with that
 * type and otherwise falls back to images registered with AddInput, so inputs and styles must be
 * added before Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public class RenderImage
    {
        public Bitmap Image;
        public ImageRenderType ImageType;

        public RenderImage(Bitmap image, ImageRenderType imageType)
        {
            Image = image;
            ImageType = imageType;
        }
    }

    public class RenderManager
    {
        private readonly Size _tilesize;

        /// <summary>
        /// Buffers are per thread, so renders on different threads never share them, but every
        /// RenderManager on the same thread reuses them. Existing buffers keep the size they were
        /// created with.
        /// </summary>
        [ThreadStatic] private static List<RenderImage> _renderOutput;

        /// <summary>
        /// Stages in run order, each paired with the type its output buffer is tagged with. The
        /// type of the last entry is never used.
        /// </summary>
        private readonly List<Tuple<IRenderStyle, ImageRenderType>> _renderQueue;
        private readonly List<RenderImage> _renderInputs;

        public RenderManager(Size tilesize)
        {
            _tilesize = tilesize;
            _renderQueue = new List<Tuple<IRenderStyle, ImageRenderType>>();
            _renderInputs = new List<RenderImage>();
        }

        public void AddInput(IEnumerable<Tuple<Bitmap, ImageRenderType>> inputImages)
        {
            _renderInputs.AddRange(inputImages.Select(i => new RenderImage(i.Item1, i.Item2)));
        }
        public void AddInput(Bitmap input, ImageRenderType outputType)
        {
            _renderInputs.Add(new RenderImage(input, outputType));
        }

        public void AddRenderStyle(IRenderStyle renderStyle, ImageRenderType outputType)
        {
            _renderQueue.Add(new Tuple<IRenderStyle, ImageRenderType>(renderStyle, outputType));
        }

        public void AddRenderStyle(IEnumerable<Tuple<IRenderStyle, ImageRenderType>> renderQueue)
        {
            _renderQueue.AddRange(renderQueue);
        }
        /// <summary>
        /// Input is 0, so the Input test in GetRenderInputImages passes for either value. Generated
        /// therefore means "matching buffers, else matching inputs", while Input means "inputs
        /// only".
        /// </summary>
        [Flags]
        public enum ResourceType
        {
            Input = 0,
            Generated = 1,
        }

        /// <summary>
        /// Example: if stages 0 and 1 have both tagged their buffers Phase, a Phase lookup returns
        /// both in queue order, and GetRenderInputImage takes buffer 1. An empty list means neither
        /// a buffer nor an input matched.
        /// </summary>
        public IEnumerable<Bitmap> GetRenderInputImages(ImageRenderType renderOutputType, ResourceType resourceType = ResourceType.Generated)
        {
            if((resourceType & ResourceType.Generated) == ResourceType.Generated)
            {
                if(_renderOutput != null)
                {
                    var list = _renderOutput.Where(o => o.ImageType == renderOutputType).Select(o => o.Image).ToList();
                    if(list.Any())
                        return list;
                }
            }
            if((resourceType & ResourceType.Input) == ResourceType.Input)
            {
                return _renderInputs.Where(o => o.ImageType == renderOutputType).Select(o => o.Image).ToList();
            }
            return new List<Bitmap>();
        }
        /// <summary>
        /// Returns null when nothing of that type is found.
        /// </summary>
        public Bitmap GetRenderInputImage(ImageRenderType renderOutputType, ResourceType resourceType = ResourceType.Generated)
        {
            return GetRenderInputImages(renderOutputType, resourceType).LastOrDefault();
        }

        public void Render(Bitmap output)
        {
            EnsureOutputBuffersExist();

            // Tags from the previous render are cleared first, so a stage never reads an earlier
            // tile's result.
            foreach (RenderImage r in _renderOutput)
            {
                r.ImageType = ImageRenderType.None;
            }
            for (int i = 0; i < _renderQueue.Count; i++)
            {
                // The last stage writes the final image directly, so a queue of one style uses no
                // scratch buffer.
                if (i == _renderQueue.Count - 1)
                {
                    _renderQueue[i].Item1.Render(output);
                    continue;
                }
                _renderQueue[i].Item1.Render(_renderOutput[i].Image);
                // Tagging happens only after the stage finishes. A stage that reads its own output
                // type therefore sees the previous matching buffer, not its own unfinished one.
                _renderOutput[i].ImageType = _renderQueue[i].Item2;
            }
        }

        private void EnsureOutputBuffersExist()
        {
            // Rebuilds only when there are fewer buffers than queued stages minus one; a larger
            // set is kept as it is. If the queue is empty and no buffers exist yet, the capacity
            // of -1 makes the List constructor throw ArgumentOutOfRangeException.
            if(_renderOutput == null || _renderOutput.Count < _renderQueue.Count - 1)
            {
                lock(this)
                {
                    _renderOutput?.ForEach(r => r.Image.Dispose());
                    _renderOutput = new List<RenderImage>(_renderQueue.Count - 1);
                    for(int i = 0; i < _renderQueue.Count - 1; i++)
                    {
                        _renderOutput.Add(new RenderImage(new Bitmap(_tilesize.Width, _tilesize.Height, PixelFormat.Format32bppArgb), ImageRenderType.None));
                    }
                }
            }
        }
    }
}
