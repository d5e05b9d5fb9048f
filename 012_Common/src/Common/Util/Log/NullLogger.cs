using System;

namespace Telrevex.Util.Log
{
    /// <summary>
    /// A logger that writes nothing, used where no log is wanted.
    /// </summary>
    public class NullLogger : ILogger
    {
        public void Log(Level level, string message)
        {
        }

        public void Log(Level level, string message, Exception exception)
        {
        }

        public void LogHead(string message)
        {
        }

        public bool IsLoggeable(Level level)
        {
            return false;
        }
    }
}
