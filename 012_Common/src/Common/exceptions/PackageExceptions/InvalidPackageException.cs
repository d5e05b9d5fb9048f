/*
 * A plain Exception subclass whose empty, message and message-plus-inner constructors each forward
 * to the base class.
 */
using System;

namespace Telrevex.XmlPackageProcessor
{
    public class InvalidPackageException : Exception
    {
        public InvalidPackageException() : base() { }
        public InvalidPackageException(string msg) : base(msg) { }
        public InvalidPackageException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
