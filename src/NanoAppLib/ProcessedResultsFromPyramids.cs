/*
 * Exposes a composition pyramid through the ProcessedResults API, forwarding size, BSE lookup,
 * texture layers, rendering, tile export and low-res caching to the
 * ProcessedResultsCompositionPyramids handed to the base constructor. Textural bytes read at a
 * point become floats scaled by the mineral database's per-property maximum, with zero meaning no
 * value. Analysis confidence comes from a freshly created X-ray data object on each call. BSE
 * histogram and reporting come only from the optional IBseReporting given at construction. The
 * pyramid's DetailUpdated event is re-raised as this object's own, subscribed in the constructor
 * and removed on managed dispose.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using Autofac;
using Autofac.Features.OwnedInstances;
using RENDARIO.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.NanoMineral.BasicTypes.Models.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.Report;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.Utils;
using NanoAppLib.Classification;
using NanoMineralModel;
using NanoMineralModel.Classification;
using Image = System.Drawing.Image;

namespace NanoAppLib
{
    public class ProcessedResultsFromPyramids : ProcessedResults
    {
        /// <summary>
        /// May be null; GetHistogram then returns null and TryGetBseReporting returns false.
        /// </summary>
        readonly IBseReporting _bseReporting;

        public ProcessedResultsFromPyramids(IMeasurementDataSource dataSource, IMineralDatabase mineralDatabase, IElementDatabase elementDatabase, SpatialXRayDataFactory xrayDataFactory, string processedFolder, ProcessedResultsCompositionPyramids pyramidData, Tuple<RecipeId, string> classifiedRecipe, IBseReporting bseReporting) :
            base (dataSource, mineralDatabase, elementDatabase, xrayDataFactory, processedFolder, pyramidData, classifiedRecipe)
        {
            _bseReporting = bseReporting;
            // This subscription keeps the pyramid holding a reference to this object until
            // Dispose(true) removes it.
            PyramidData.DetailUpdated += PyramidDataOnDetailUpdated;
        }

        /// <summary>
        /// Reads the base-class layer store back as the pyramid type; the cast throws
        /// InvalidCastException if that field holds any other type.
        /// </summary>
        ProcessedResultsCompositionPyramids PyramidData => (ProcessedResultsCompositionPyramids) _processedResultsCompositionLayers;

        public override Size MineralogySize => PyramidData.MeasurementSize;

        public override float GetBse(Point coordinate)
        {
            return PyramidData.GetTexturalValueAtPoint(TextureLayer.Bse, coordinate);
        }

        /// <summary>
        /// Zero is reserved for "no value" and becomes NaN; other bytes scale linearly, so 255
        /// gives maximumValue and 128 with a maximum of 10 gives 128 / 255 * 10 ≈ 5.02.
        /// </summary>
        static float TexturalValueToFloat(byte texturalValue, double maximumValue)
        {
            if (texturalValue != 0)
            {
                // the parameter for maximum value is the maximum custom property for its category - we need
                // to map the range 1-255 into the range 1-maximumvalue
                return (float)(texturalValue / 255f * maximumValue);
            }

            return float.NaN;
        }

        public override Dictionary<TextureLayer, float> CustomPropertyValues(Point coordinate)
        {
            // Non-mineral layers are dropped, so only custom property layers are scaled, each by
            // the maximum stored under its layer name.
            return PyramidData.GetTexturalValuesAtPoint(coordinate)
                .Where(kvp => !TextureLayer.NonMineralLayers.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => TexturalValueToFloat(kvp.Value, _mineralDatabase.MaxCustomPropertyValues[kvp.Key.Name]));
        }

        public override IEnumerable<TextureLayer> AvailableTextureLayers()
        {
            return PyramidData.TextureLayersAvailable();
        }

        public override float GetAnalysisConfidence(Point coordinate)
        {
            // The using disposes the owned X-ray data after a single lookup, so every call creates
            // and releases its own instance.
            using (var sxr = XRayDataFactory())
            {
                var pc = sxr.Value.GetClassificationResultAtPoint(coordinate);
                // NaN covers both a point with no classification result and a result whose
                // confidence is null.
                return (pc != null) ? ((float?)pc.AnalysisConfidence) ?? float.NaN : float.NaN;
            }
        }

        /// <summary>
        /// Only the BSE layer has a histogram here; any other layer, or BSE without reporting,
        /// returns null.
        /// </summary>
        public override Histogram GetHistogram(TextureLayer layer)
        {
            if (layer == TextureLayer.Bse && _bseReporting != null)
            {
                return _bseReporting.Histogram;
            }
            return null;
        }

        void PyramidDataOnDetailUpdated(object sender, EventArgs eventArgs)
        {
            OnDetailUpdated();
        }

        /// <summary>
        /// The handler is detached only on managed disposal, before the base class releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PyramidData.DetailUpdated -= PyramidDataOnDetailUpdated;
            }
            base.Dispose(disposing);
        }

        public override void RenderImage(RenderParams renderParams, DisplayOptions displayOptions)
        {
            PyramidData.RenderImage(renderParams, displayOptions);
        }

        public override void ExportTile(Graphics gfx, Point startPoint, Size expectedSize, Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush)
        {
            PyramidData.ExportTile(gfx, startPoint, expectedSize, srcTileImageSize, destTileImageSize, backgroundBrush);
        }

        public override void RecacheLowResFallback(DisplayOptions displayOptions)
        {
            PyramidData.RecacheLowResFallback(displayOptions);
        }

        /// <summary>
        /// The out value and the return agree: null gives false, anything else gives true.
        /// </summary>
        public override bool TryGetBseReporting(out IBseReporting bseReporting)
        {
            bseReporting = _bseReporting;
            return bseReporting != null;
        }
    }
}
