using System;

namespace Telrevex.Util.Log
{
    /// <summary>
    /// The logger the Telrevex components write to.
    /// </summary>
    public interface ILogger
    {
        void Log(Level level, string message);

        void Log(Level level, string message, Exception exception);

        /// <summary>
        /// Writes a header line, whatever the current level
        /// </summary>
        void LogHead(string message);

        bool IsLoggeable(Level level);
    }
}
