using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Telrevex.Util.Log
{
    /// <summary>
    /// Logger that appends the messages of CurrentLevel and above to a file,
    /// each line with its time, level and the method that logged it.
    /// </summary>
    public class TelrevexLogger : ILogger, IDisposable
    {
        private StreamWriter writer;
        private Level currentLevel = Level.Info;

        public TelrevexLogger(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
            writer.AutoFlush = true;
        }

        public Level CurrentLevel
        {
            get { return currentLevel; }
            set { currentLevel = value; }
        }

        public bool IsLoggeable(Level level)
        {
            return level >= currentLevel;
        }

        public void Log(Level level, string message)
        {
            Log(level, message, null, 1);
        }

        public void Log(Level level, string message, Exception exception)
        {
            Log(level, message, exception, 1);
        }

        /// <summary>
        /// Logs the message naming the caller that is <paramref name="skipFrames"/> frames above the direct caller
        /// </summary>
        public void Log(Level level, string message, int skipFrames)
        {
            Log(level, message, null, skipFrames + 1);
        }

        public void Log(Level level, string message, Exception exception, int skipFrames)
        {
            if (!IsLoggeable(level))
            {
                return;
            }
            MethodBase caller = new StackFrame(skipFrames + 1).GetMethod();
            string source = caller == null ? "" : caller.DeclaringType?.Name + "." + caller.Name;
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(Name(level)).Append(" [").Append(source).Append("] ").Append(message);
            if (exception != null)
            {
                line.Append(Environment.NewLine).Append(exception);
            }
            Write(line.ToString());
        }

        /// <summary>
        /// The level's name in the log, one for all the names of a level
        /// </summary>
        private static string Name(Level level)
        {
            switch (level)
            {
                case Level.Finest: return "FINEST";
                case Level.Finer: return "FINER";
                case Level.Fine: return "FINE";
                case Level.CONFIG: return "CONFIG";
                case Level.Info: return "INFO";
                case Level.Warning: return "WARNING";
                case Level.Severe: return "SEVERE";
                default: return level.ToString();
            }
        }

        public void LogHead(string message)
        {
            Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }

        private void Write(string line)
        {
            lock (this)
            {
                if (writer != null)
                {
                    writer.WriteLine(line);
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
