using System;

namespace Nano.Utils.Common.Databases
{
    /// <summary>A data set (such as mineral reference data) that cannot be used.</summary>
    public class InvalidDatasetException : Exception
    {
        public InvalidDatasetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
