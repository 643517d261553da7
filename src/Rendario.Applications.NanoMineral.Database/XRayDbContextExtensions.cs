/*
 * Helpers over the measurement context: the stitching geometry of a tileset, the porosity settings
 * that apply to a tileset, and the path of the X-ray spectra file that sits beside a database.
 * Stitch information lays tiles out row by row as a grid of equal cells and turns a tile plus a
 * rectangle within it into a region of the stitched image.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using NanoMineralModel.Measurements;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace Rendario.Applications.NanoMineral.Database
{
    public static class XRayDbContextExtensions
    {
        public static IStitchInformation GetStitchInformation(this IXRayDbContext context, TileSet tileSet)
        {
            return new StitchInformation(tileSet);
        }

        // The tileset's own porosity threshold, else its recipe's, else null.
        public static PorositySettings GetEffectivePorosityThreshold(this IXRayDbContext context, RecipeId recipeId, TileSet tileSet)
        {
            // Casts to XRayDbContext, so any other IXRayDbContext throws InvalidCastException.
            var settings = ((XRayDbContext)context).PorositySettings;
            // Each lookup is its own query; with a null recipe id the fallback condition is false,
            // so only tileset-specific settings can match.
            return settings.FirstOrDefault(s => s.TileSetId == tileSet.Id)
                   ?? settings.FirstOrDefault(s => s.TileSetId == null && recipeId != null && s.RecipeId == recipeId.AsGuid);
        }

        private class StitchInformation : IStitchInformation
        {
            private readonly Size _tileSize;

            public StitchInformation(TileSet tileSet)
            {
                _tileSize = new Size(tileSet.TileWidth, tileSet.TileHeight);
                StitchedImageSize = new Size(tileSet.TileColumns * tileSet.TileWidth, tileSet.TileRows * tileSet.TileHeight);
                // Tile ids run row by row. Example: with 3 columns and 100×80 tiles, id 4 is in
                // column 4 % 3 = 1 and row 4 / 3 = 1, so its rectangle starts at (100, 80).
                TilesById = Enumerable.Range(0, tileSet.TileColumns * tileSet.TileRows).ToDictionary(id => id,
                    id => new Rectangle(new Point(id % tileSet.TileColumns * _tileSize.Width, id / tileSet.TileColumns * _tileSize.Height), _tileSize));
            }

            public Size StitchedImageSize { get; }
            public IReadOnlyDictionary<int, Rectangle> TilesById { get; }

            public IImageRegion GetImageRegion(Point tile, Rectangle boundsInTile)
            {
                // Rectangle is a struct, so Offset changes only this copy. Example: tile (2, 1)
                // with 100×80 tiles moves bounds at (10, 5) to (210, 85).
                boundsInTile.Offset(tile.X * _tileSize.Width, tile.Y * _tileSize.Height);
                return new ImageRegion(boundsInTile, new[] { new RegionSegment(boundsInTile, null) });
            }
        }
    }

    public static class DbConnectionExtensions
    {
        public const string XrayFileName = "xraydata.spectra";

        public static string GetXrayFilenameForDbConnection(this DbConnection connection)
        {
            // Only a Microsoft.Data.Sqlite connection is accepted; the spectra file name is joined
            // to the directory of its DataSource.
            return Path.Combine(Path.GetDirectoryName(((SqliteConnection)connection).DataSource), XrayFileName);
        }
    }
}
