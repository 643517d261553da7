/*
 * Tells whether the current user's Windows domain name equals a fixed name, ignoring case.
 */
using System;

namespace Rendario.Applications.NanoMineral.Utils
{
    public static class ThermofisherDomain
    {
        public static bool IsThermofisherDomain => string.Equals(Environment.UserDomainName, "THERMOFISHER", StringComparison.OrdinalIgnoreCase);
    }
}
