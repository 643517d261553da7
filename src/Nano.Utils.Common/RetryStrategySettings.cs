using System;

namespace Nano.Utils.Common
{
    /// <summary>How often, and how long apart, a locked database is tried again.</summary>
    public class RetryStrategySettings
    {
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
    }
}
