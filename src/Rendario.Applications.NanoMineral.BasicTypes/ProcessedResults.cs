/*
 * Provides the base for processed measurement results. Subclasses supply imaging, histograms,
 * rendering and tile export through the abstract members, while data loading and per-region
 * mineral statistics are forwarded to an injected composition-layers object. That object is
 * disposed along with the results when it implements IDisposable. Subclasses raise DetailUpdated
 * through OnDetailUpdated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// Disabled is the first member and therefore the default value of the enum.
    /// </summary>
    public enum ProcessedResultsCreation
    {
        Disabled,
        Enabled,
    }

    public interface IProcessedResultsFactory
    {
    }

    /// <summary>
    /// ProcessedResults forwards both members of this interface to one instance of it, unchanged.
    /// </summary>
    public interface IProcessedResultsCompositionLayers
    {
        Task LoadData();

        /// <summary>
        /// The result maps each solid-solution/range pair to its statistics over the given region.
        /// </summary>
        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(Rectangle region, int pyramidDetailLevelReduction,
            IProgressDisplay progressDisplay, CancellationToken cancellationToken);
    }

    /// <summary>
    /// This base keeps only the mineral database, the X-ray data factory, the folder name and the
    /// composition layers, and the layers object is the only thing it disposes.
    /// </summary>
    public abstract class ProcessedResults : IProcessedResults, IDisposable
    {
        /// <summary>
        /// Protected so subclasses reach the same object that LoadData and GetMineralConcentrations
        /// forward to.
        /// </summary>
        protected readonly IProcessedResultsCompositionLayers _processedResultsCompositionLayers;
        protected readonly IMineralDatabase _mineralDatabase;
        private readonly string _processedFolder;

        /// <summary>
        /// processedFolder is exposed unchanged as FolderName; the layers object receives every
        /// LoadData and GetMineralConcentrations call made on these results.
        /// </summary>
        protected ProcessedResults(IMeasurementDataSource dataSource, IMineralDatabase mineralDatabase, IElementDatabase elementDatabase, SpatialXRayDataFactory xrayDataFactory,
            string processedFolder, IProcessedResultsCompositionLayers processedResultsCompositionLayers, Tuple<RecipeId, string> classifiedRecipe)
        {
            _mineralDatabase = mineralDatabase;
            XRayDataFactory = xrayDataFactory;
            _processedFolder = processedFolder;
            _processedResultsCompositionLayers = processedResultsCompositionLayers;
        }

        /// <summary>
        /// Raised only through OnDetailUpdated, with these results as sender and EventArgs.Empty.
        /// </summary>
        public event EventHandler DetailUpdated;

        protected SpatialXRayDataFactory XRayDataFactory { get; }
        public string FolderName => _processedFolder;

        public abstract Size MineralogySize { get; }
        public abstract float GetBse(Point coordinate);
        public abstract Dictionary<TextureLayer, float> CustomPropertyValues(Point coordinate);
        public abstract IEnumerable<TextureLayer> AvailableTextureLayers();
        public abstract float GetAnalysisConfidence(Point coordinate);
        public abstract Histogram GetHistogram(TextureLayer layer);
        public abstract void RenderImage(RenderParams renderParams, DisplayOptions displayOptions);
        public abstract void ExportTile(Graphics gfx, Point startPoint, Size expectedSize, Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush);
        public abstract void RecacheLowResFallback(DisplayOptions displayOptions);
        public abstract bool TryGetBseReporting(out IBseReporting bseReporting);

        /// <summary>
        /// The layers' task is returned directly, so awaiting it surfaces their exceptions and
        /// nothing runs here after loading.
        /// </summary>
        public Task LoadData() => _processedResultsCompositionLayers.LoadData();

        /// <summary>
        /// The returned dictionary is the one the layers object produced, not a copy.
        /// </summary>
        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(Rectangle region, int pyramidDetailLevelReduction,
            IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            return _processedResultsCompositionLayers.GetMineralConcentrations(region, pyramidDetailLevelReduction, progressDisplay, cancellationToken);
        }

        /// <summary>
        /// The ?. reads the delegate once, so a handler removed on another thread between the check
        /// and the call cannot cause a null dereference.
        /// </summary>
        protected void OnDetailUpdated()
        {
            DetailUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With disposing false nothing is released here; with true, the layers object is disposed
        /// only if it implements IDisposable, and otherwise nothing happens.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                (_processedResultsCompositionLayers as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Always passes true; subclasses extend cleanup by overriding Dispose(bool) and calling
        /// the base so the layers object is still disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
