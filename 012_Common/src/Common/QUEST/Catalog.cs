/*
 * Declares four catalog exceptions: empty description, description not found, general catalog
 * error and catalog not found. Each derives directly from Exception and adds no members beyond its
 * three constructors.
 */
using System;

namespace Telrevex.Helpcenter.Quest
{
    /// <summary>
    /// Exception of Catalog description empty
    /// </summary>
    public class CatalogDescEmptyException : Exception
    {
        /// <summary>
        /// With no message given, the base Exception supplies its default text.
        /// </summary>
        public CatalogDescEmptyException()
        {
        }

        public CatalogDescEmptyException(string message) : base(message)
        {
        }

        /// <summary>
        /// The cause is passed to the base and becomes InnerException, so the original failure
        /// stays available to whoever catches this.
        /// </summary>
        public CatalogDescEmptyException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Exception of Catalog description not found
    /// </summary>
    public class CatalogDescNotFoundException : Exception
    {
        public CatalogDescNotFoundException()
        {
        }

        public CatalogDescNotFoundException(string message) : base(message)
        {
        }

        public CatalogDescNotFoundException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Exception of Catalog error
    /// </summary>
    public class CatalogErrorException : Exception
    {
        public CatalogErrorException()
        {
        }

        public CatalogErrorException(string message) : base(message)
        {
        }

        /// <summary>
        /// The same three-constructor pattern as the other catalog exceptions, so each can wrap a
        /// lower-level failure.
        /// </summary>
        public CatalogErrorException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Exception of Catalog not found
    /// </summary>
    public class CatalogNotFoundException : Exception
    {
        public CatalogNotFoundException()
        {
        }

        public CatalogNotFoundException(string message) : base(message)
        {
        }

        public CatalogNotFoundException(string message, Exception cause) : base(message, cause)
        {
        }
    }
}
