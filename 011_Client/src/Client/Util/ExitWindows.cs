using System;
using System.Diagnostics;
using System.IO;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Restarts or shuts down the machine once the updates are installed, and remembers whether an installed
    /// update needs a restart.
    /// </summary>
    public class ExitWindows
    {
        private static bool bNeedReboot = false;

        /// <summary>
        /// True when an update installed in this run needs the machine restarted
        /// </summary>
        public static bool BNeedReboot
        {
            get { return bNeedReboot; }
            set { bNeedReboot = value; }
        }

        public static bool RestartSystem()
        {
            return RunShutdown("/r /t 0");
        }

        public static bool ShutdownSystem()
        {
            return RunShutdown("/s /t 0");
        }

        /// <summary>
        /// Starts the system's shutdown tool; false when it is not there or does not start
        /// </summary>
        private static bool RunShutdown(string arguments)
        {
            string shutdown = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "shutdown.exe");
            try
            {
                if (!File.Exists(shutdown))
                {
                    TvsuLogger.Instance.Warning("Cannot restart or shut down: " + shutdown + " not found");
                    return false;
                }
                ProcessStartInfo info = new ProcessStartInfo(shutdown, arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(info))
                {
                    return process != null;
                }
            }
            catch (Exception e)
            {
                TvsuLogger.Instance.Warning("Cannot restart or shut down", e);
                return false;
            }
        }
    }
}
