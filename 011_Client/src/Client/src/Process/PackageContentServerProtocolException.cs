/*
 * Defines an exception type whose three constructors pass the message and inner exception straight
 * to System.Exception.
 */
using System;

namespace Tvsu.Engine.Process
{
    public class PackageContentServerProtocolException : System.Exception
    {
        public PackageContentServerProtocolException() : base() { }

        public PackageContentServerProtocolException(string msg) : base(msg) { }

        public PackageContentServerProtocolException(string msg, Exception inner) : base(msg, inner) { }
    }
}
