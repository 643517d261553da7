/*
 * Contract for a measurement's processed results: asynchronous loading, mineralogy size,
 * confidence per point, folder name, and optional BSE reporting through a try-pattern.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using RENDARIO.Applications.NanoMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.SolidSolutions;

namespace RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults
{
    public interface IProcessedResults
    {
        Task LoadData();
        Size MineralogySize { get; }
        float GetAnalysisConfidence(Point coordinate);
        string FolderName { get; }
        bool TryGetBseReporting(out IBseReporting bseReporting);
        /// <summary>
        /// Per-range statistics for a region, with the same arguments and return type as
        /// ImageStatisticsCalculator.GetStatisticsForRegion.
        /// </summary>
        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(Rectangle region, int pyramidDetailLevelReduction,
            IProgressDisplay progressDisplay, CancellationToken cancellationToken);
    }
}
