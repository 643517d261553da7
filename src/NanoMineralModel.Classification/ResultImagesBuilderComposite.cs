/*
 * Presents a list of result image updaters as a single IResultImagesBuilder. Every update, lock,
 * unlock and save call is forwarded to all updaters in list order. The builder-only members
 * consult just those updaters that also implement IResultImagesBuilder. The list is copied at
 * construction, so later changes to the source sequence have no effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoMineralModel.Classification
{
    public class ResultImagesBuilderComposite : IResultImagesBuilder
    {
        private readonly List<IResultImagesUpdater> _updaters;

        public ResultImagesBuilderComposite(IEnumerable<IResultImagesUpdater> updaters)
        {
            _updaters = updaters.ToList();
        }

        /// <summary>
        /// Re-filtered on every use; updaters that do not also implement IResultImagesBuilder are
        /// left out of all builder members.
        /// </summary>
        private IEnumerable<IResultImagesBuilder> Builders => _updaters.OfType<IResultImagesBuilder>();

        /// <summary>
        /// Every builder receives the same progress callback, so progress values from different
        /// builders arrive on it one builder after another.
        /// </summary>
        public void CopyExistingFiles(string dataDirectory, string measurementId, Action<double> progressUpdate) =>
            Builders.ToList().ForEach(b => b.CopyExistingFiles(dataDirectory, measurementId, progressUpdate));

        /// <summary>
        /// False when no updater is a builder.
        /// </summary>
        public bool NeedToGeneratePreProcessedFiles => Builders.Any(b => b.NeedToGeneratePreProcessedFiles);

        /// <summary>
        /// ToList makes every builder start its histogram, but only the first builder's task is
        /// returned, and null when there is no builder.
        /// </summary>
        public Task<Histogram> StartGeneratingBseHistogram() => Builders.Select(b => b.StartGeneratingBseHistogram()).ToList().FirstOrDefault();

        /// <summary>
        /// Returns the histogram of the first builder, in list order, that has one; builders after
        /// it are not asked.
        /// </summary>
        public bool TryGetBseHistogram(out Histogram bseHistogram)
        {
            foreach (var builder in Builders)
            {
                if (builder.TryGetBseHistogram(out bseHistogram))
                {
                    return true;
                }
            }
            bseHistogram = null;
            return false;
        }

        /// <summary>
        /// List.ForEach stops at the first exception, so updaters after a throwing one are not
        /// called for that update; the same holds for each forwarding member below.
        /// </summary>
        public void UpdateSpatialData(IClassifiedPoint classification) => _updaters.ForEach(u => u.UpdateSpatialData(classification));
        public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues) => _updaters.ForEach(u => u.UpdateElementData(imageRegion, elementValues));
        public void UpdateUnclassifiedPyramid(IImageRegion region, double value) => _updaters.ForEach(u => u.UpdateUnclassifiedPyramid(region, value));
        public void UnlockElementImagesAfterUpdatesComplete() => _updaters.ForEach(u => u.UnlockElementImagesAfterUpdatesComplete());
        public void ClassificationFinished() => _updaters.ForEach(u => u.ClassificationFinished());
        public void BlankImages() => _updaters.ForEach(u => u.BlankImages());
        public void LockImagesToPrepareForUpdates() => _updaters.ForEach(u => u.LockImagesToPrepareForUpdates());
        public void UnlockImagesAfterUpdatesComplete() => _updaters.ForEach(u => u.UnlockImagesAfterUpdatesComplete());
        public void SaveAndClose(ManualResetEvent cancel) => _updaters.ForEach(u => u.SaveAndClose(cancel));
    }
}
