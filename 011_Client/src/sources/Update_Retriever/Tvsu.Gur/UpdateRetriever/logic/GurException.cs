using System;

namespace Tvsu.Gur
{
    /// <summary>
    /// The applicability rules of an update could not be prepared.
    /// </summary>
    public class GurException : Exception
    {
        public GurException(string msg)
            : base(msg) { }
    }
}
