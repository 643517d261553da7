/*
 * Holds what the tileset chooser shows for one tile layer: its thumbnails, classification date,
 * recipe, stitch and X-ray status, and physical size. Name and Guid come from the wrapped
 * TileLayer. Browsable(false) hides most properties from a property grid, leaving the thumbnail
 * and the multi-line "TileSet" text. Dispose frees both images.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoAppLib
{
    public class TileLayerInfo : IDisposable
    {
        [Browsable(false)]
        public TileLayer MapsTileLayer { get; set; }    

        public Image ThumbnailImage { get; set; }
        
        [Browsable(false)]
        public Image ThumbnailImageLarge { get; set; }
        
        [DisplayName("TileSet")]
        public string FriendlyDisplayName
        {
            // MapsTileLayer must be set first, or this getter throws; a result reads like "Layer
            // A\nUnclassified\nRecipe:\nNot Stitched", where a null RecipeName leaves "Recipe:"
            // empty.
            get
            {
                string stitched = IsStitched ? "Stitched" : "Not Stitched";
                string classified = ClassificationDate.HasValue ? $"Classified: {ClassificationDate}" : "Unclassified";
                string recipe = "Recipe:" + RecipeName;
                return MapsTileLayer.FriendlyName + "\n" + classified + "\n" + recipe + "\n" + stitched;
            }
        }
        
        [Browsable(false)]
        public Guid Guid => MapsTileLayer.Guid;

        [Browsable(false)]
        public DateTime? ClassificationDate { get; set; }
        
        [Browsable(false)]
        public DateTime? StartDate { get; set; }
        
        [Browsable(false)]
        public string RecipeName { get; set; }
        
        [Browsable(false)]
        public double? Width { get; set; }

        [Browsable(false)]
        public double? Height { get; set; }

        /// <summary>
        /// Same wording as the second line of FriendlyDisplayName but without the colon.
        /// </summary>
        [Browsable(false)]
        public string ClassificationStatus => !ClassificationDate.HasValue ? "Unclassified" : "Classified " + ClassificationDate;

        [Browsable(false)]
        public bool IsStitched { get; set; }

        /// <summary>
        /// Empty when stitched, so callers can append it to other text unconditionally.
        /// </summary>
        [Browsable(false)]
        public string StitchInfo => IsStitched ? string.Empty : "(No stitch information available)";

        [Browsable(false)]
        public bool XraysAvailable { get; set; }

        [Browsable(false)]
        public string XrayInfo => XraysAvailable ? string.Empty : "(No xray data recorded)";

        /// <summary>
        /// Nulling after disposal makes repeated Dispose calls harmless, because the ?. skips
        /// images that are already gone.
        /// </summary>
        public void Dispose()
        {
            ThumbnailImage?.Dispose();
            ThumbnailImageLarge?.Dispose();
            ThumbnailImage = null;
            ThumbnailImageLarge = null;   
        }

        public override string ToString()
        {
            return FriendlyDisplayName ?? "";
        }
    }
}
