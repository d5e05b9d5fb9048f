// Stand-in for the Vantage service SDK's logger (Evritra.VantageService.Utilities.LogUtil): appends to a log
// file under the service's configuration root (Logs\VantageService.log). Callers also reach this namespace
// as LogUtil.Logger through the global alias LogUtil in Program.csproj.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities.LogUtil
{
    public static class Logger
    {
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        private static readonly object Locker = new object();

        private static string LogFile => Path.Combine(VantageConfigUtil.ServiceConfigRoot, "Logs", "VantageService.log");

        public static void Log(Level level, string message)
        {
            try
            {
                string file = LogFile;
                lock (Locker)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // a log that cannot be written must not stop the caller
            }
        }

        public static void Trace(string message) => Log(Level.Trace, message);
        public static void Debug(string message) => Log(Level.Debug, message);
        public static void Info(string message) => Log(Level.Info, message);
        public static void Warn(string message) => Log(Level.Warn, message);
        public static void Error(string message) => Log(Level.Error, message);
        public static void Fatal(string message) => Log(Level.Fatal, message);
    }
}
