/*
 * Exception type for egather input/output failures; the three constructors pass a message and
 * inner exception straight to System.Exception.
 */
using System;

namespace Tvsu.Egather.Exceptions
{
    public class EgatherIOException : Exception
    {
        public EgatherIOException()
            : base() { }

        public EgatherIOException(string msg)
            : base(msg) { }

        public EgatherIOException(string msg, Exception inner)
            : base(msg, inner) { }
    }
}
