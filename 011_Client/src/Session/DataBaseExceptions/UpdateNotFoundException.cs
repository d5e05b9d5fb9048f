/*
 * Exception type with no members of its own. Its three constructors pass an optional message and
 * inner exception straight to Exception.
 */
using System;

namespace Tvsu.Engine.DataBaseExceptions
{
    public class UpdateNotFoundException : Exception
    {
        public UpdateNotFoundException()
        {
        }
        public UpdateNotFoundException(string msg)
            : base(msg)
        {
        }
        public UpdateNotFoundException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
