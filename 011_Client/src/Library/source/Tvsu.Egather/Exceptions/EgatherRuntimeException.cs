/*
 * Exception type for egather runtime failures; the three constructors only forward an optional
 * message and inner exception to System.Exception.
 */
using System;

namespace Tvsu.Egather.Exceptions
{
    public class EgatherRuntimeException : Exception
    {
        public EgatherRuntimeException()
            : base() { }

        public EgatherRuntimeException(string msg)
            : base(msg) { }

        public EgatherRuntimeException(string msg, Exception inner)
            : base(msg, inner) { }
    }
}
