using System;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class ThermofisherDomain
    {
        /// <summary>Whether the program runs on a machine of the Thermo Fisher domain.</summary>
        public static bool IsThermofisherDomain => string.Equals(Environment.UserDomainName, "THERMOFISHER", StringComparison.OrdinalIgnoreCase);
    }
}
