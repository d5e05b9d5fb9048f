/*
 * Declares LocalRepositoryDatabaseException, an ApplicationException reporting local repository
 * database failures, built with no arguments, a message, or a message and its cause.
 */
using System;

namespace Telrevex.Helpcenter.LocalRepositoryIndexProcessor
{
    #region Exceptions
    public class LocalRepositoryDatabaseException : ApplicationException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public LocalRepositoryDatabaseException()
        {
        }

        public LocalRepositoryDatabaseException(string message)
            : base(message)
        {
        }

        public LocalRepositoryDatabaseException(string message, Exception cause)
            : base(message, cause)
        {
        }
    }
    #endregion
}
