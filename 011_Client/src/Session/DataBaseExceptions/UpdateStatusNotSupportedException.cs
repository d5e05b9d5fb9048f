/*
 * Exception type that adds nothing to Exception. Its constructors only forward an optional message
 * and inner exception, so callers can catch it by type.
 */
using System;

namespace Tvsu.Engine.DataBaseExceptions
{
    public class UpdateStatusNotSupportedException : Exception
    {
        public UpdateStatusNotSupportedException()
        {
        }
        public UpdateStatusNotSupportedException(string msg)
            : base(msg)
        {
        }
        public UpdateStatusNotSupportedException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }


}
