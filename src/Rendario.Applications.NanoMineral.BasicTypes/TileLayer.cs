using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>A tile layer (tileset) of a Maps project.</summary>
    public class TileLayer
    {
        public TileLayer(Guid guid, string friendlyName)
        {
            Guid = guid;
            FriendlyName = friendlyName;
        }

        public Guid Guid { get; }
        public string FriendlyName { get; }
    }
}
