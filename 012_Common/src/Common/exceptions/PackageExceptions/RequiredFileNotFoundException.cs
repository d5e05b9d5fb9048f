/*
 * A plain Exception subclass with the usual empty, message and message-plus-inner constructors,
 * each passing its arguments to the base class.
 */
using System;

namespace Telrevex.XmlPackageProcessor
{
    public class RequiredFileNotFoundException : Exception
    {
        public RequiredFileNotFoundException() : base() { }
        public RequiredFileNotFoundException(string msg) : base(msg) { }
        public RequiredFileNotFoundException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
