using System;
using System.Diagnostics;
using System.IO;
using Common.telrevex_util;
using Evritra.CertificateValidation;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    /// <summary>
    /// Runs an installer or tool for the engine and waits for its exit code. The native helper starts it in the
    /// logged-on user's session when it is there; else it is started from this process, whose user it runs as.
    /// </summary>
    public class ProcessLauncher
    {
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Runs the program and returns its exit code; isFound tells whether it ran, processName names what ran.
        /// Int32.MinValue when it could not be started.
        /// </summary>
        public static int LaunchSystemProcessInUserSession(string fileName, string arguments, string workingDirectory, bool visible, ref bool isFound, ref string processName, bool elevated)
        {
            isFound = false;
            if (DllImportWrapper.CreateChildProcessFunc != null)
            {
                int errorCode = 0;
                string commandLine = "\"" + fileName + "\"" + (string.IsNullOrEmpty(arguments) ? string.Empty : " " + arguments);
                int exitCode = DllImportWrapper.CreateChildProcessFunc(workingDirectory, fileName, commandLine, !visible, ref errorCode);
                isFound = errorCode == 0;
                processName = Path.GetFileName(fileName);
                return isFound ? exitCode : errorCode;
            }
            try
            {
                using (Process process = Start(fileName, arguments, workingDirectory, visible))
                {
                    isFound = true;
                    processName = Path.GetFileName(fileName);
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                logger.Warning("Cannot run " + fileName, e);
                return Int32.MinValue;
            }
        }

        /// <summary>
        /// Runs the program as the user and returns its exit code, Int32.MinValue when it could not be started
        /// </summary>
        public static int LaunchUserProcess(string fileName, string arguments, string workingDirectory, bool visible, bool elevated)
        {
            bool isFound = false;
            string processName = string.Empty;
            return LaunchSystemProcessInUserSession(fileName, arguments, workingDirectory, visible, ref isFound, ref processName, elevated);
        }

        /// <summary>
        /// True when the program's signature is trusted
        /// </summary>
        public static bool ValidateExecutable(string fileName)
        {
            return FileValidator.GetTrustStatus(fileName) == TrustStatus.Trusted;
        }

        private static Process Start(string fileName, string arguments, string workingDirectory, bool visible)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
            };
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                info.WorkingDirectory = workingDirectory;
            }
            return Process.Start(info);
        }
    }
}
