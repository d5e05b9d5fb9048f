/*
 * Declares four exception types that add no state or behavior beyond Exception. Each offers the
 * parameterless, message, and message-plus-inner constructors, all forwarding to the base class.
 * This lets code raise and catch these kinds of failure separately by type, while a caught
 * instance carries only a message and an optional inner exception.
 */
using System;
using Tvsu.Beans;

namespace Tvsu.Engine.Process
{
    public class RestartNeededException : Exception
    {
        public RestartNeededException() { }
        public RestartNeededException(string msg) : base(msg) { }
        public RestartNeededException(string msg, Exception inner): base(msg, inner) { }
    }

    public class EgatherException : Exception
    {
        public EgatherException() { }
        public EgatherException(string msg) : base(msg) { }
        public EgatherException(string msg, Exception inner) : base(msg, inner) { }
    }

    public class HelloProcessException : Exception
    {
        public HelloProcessException() { }
        public HelloProcessException(string msg) : base(msg) { }
        public HelloProcessException(string msg, Exception inner) : base(msg, inner) { }
    }

    public class MappingInterfaceException : Exception
    {
        public MappingInterfaceException() { }
        public MappingInterfaceException(string msg) : base(msg) { }
        public MappingInterfaceException(string msg, Exception inner) : base(msg, inner) { }
    }
}
