/*
 * Mutable pair of a retry count and a retry interval.
 */
using System;

namespace Nano.Utils.Common
{
    public class RetryStrategySettings
    {
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
    }
}
