/*
 * An immutable tile layer pairing a Guid with a display name; with no equality of its own,
 * instances compare by reference.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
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
