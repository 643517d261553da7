namespace Rendario.Applications.NanoMineral.Database
{
    public static class RawSql
    {
        // Each classified point: count rate, represented region (left, top, right, bottom) and its mask.
        public static string NormalizedSql { get; } =
            "SELECT p.CountRate, p.Left, p.Top, p.Right, p.Bottom, p.RepresentedRegionMask " +
            "FROM MeasuredPoints p JOIN PixelClassifications c ON c.MeasuredPointId = p.Id";

        // Each unclassified point: its tile (x, y) and its bounds in the tile (x0, x1, y0, y1).
        public static string FindUnclassifiedPoints { get; } =
            "SELECT p.TileX, p.TileY, p.Left - p.TileX * t.TileWidth, p.Right - p.TileX * t.TileWidth, " +
            "p.Top - p.TileY * t.TileHeight, p.Bottom - p.TileY * t.TileHeight " +
            "FROM MeasuredPoints p JOIN PixelClassifications c ON c.MeasuredPointId = p.Id JOIN TileSets t ON t.Id = p.TileSetId " +
            "WHERE c.CompositionalRangeId IS NULL";
    }
}
