/*
 * Exception type for hosted repository errors, with the three usual constructors passing message
 * and inner exception to Exception.
 */
using System;

namespace Tvsu.Engine
{
    public class HostedRepositoryException : Exception
    {
        public HostedRepositoryException() : base()
        {
        }

        public HostedRepositoryException(string msg)
          : base(msg)
        {
        }

        public HostedRepositoryException(string msg, Exception inner)
          : base(msg, inner)
        {
        }
    }
}
