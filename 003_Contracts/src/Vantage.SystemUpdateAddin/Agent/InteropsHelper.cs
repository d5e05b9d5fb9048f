using System.Diagnostics;

namespace Evritra.Vantage.SystemUpdateAddin
{
    /// <summary>
    /// Starts a program in a working folder with its arguments (a protocol link the shell opens).
    /// </summary>
    internal static class InteropsHelper
    {
        public static bool CreateProcess(string fileName, string workingDirectory, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory
            }))
            {
                return process != null;
            }
        }
    }
}
