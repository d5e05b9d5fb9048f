/*
 * A plain Exception subclass with three constructors that forward the message and inner exception
 * unchanged to Exception.
 */
using System;

namespace Telrevex.XmlPackageProcessor
{
    public class PackageConversionException : Exception
    {
        public PackageConversionException() : base() { }
        public PackageConversionException(string msg) : base(msg) { }
        public PackageConversionException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
