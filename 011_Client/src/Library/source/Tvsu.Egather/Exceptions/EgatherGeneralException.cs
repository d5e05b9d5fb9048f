/*
 * Exception type for general egather failures; its three constructors only forward a message and
 * inner exception to System.Exception.
 */
using System;

namespace Tvsu.Egather.Exceptions
{
    public class EgatherGeneralException : Exception
    {
        public EgatherGeneralException()
            : base() { }

        public EgatherGeneralException(string msg)
            : base(msg) { }

        public EgatherGeneralException(string msg, Exception inner)
            : base(msg, inner) { }
    }
}
