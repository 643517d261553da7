/*
 * Its only constructor takes a message and an inner exception.
 */
using System;

namespace Nano.Utils.Common.Databases
{
    public class InvalidDatasetException : Exception
    {
        public InvalidDatasetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
