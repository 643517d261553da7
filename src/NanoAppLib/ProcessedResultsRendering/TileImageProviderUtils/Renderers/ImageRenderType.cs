/*
 * Lists the render types; None is the enum's default value.
 */
namespace NanoAppLib.ProcessedResultsRendering.TileImageProviderUtils.Renderers
{
    public enum ImageRenderType
    {
        None,
        Phase,
        Texture,
        Reference,
    }
}
