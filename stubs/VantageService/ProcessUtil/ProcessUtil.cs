// Stand-in for the Vantage service SDK's process helpers (Evritra.VantageService.Utilities.ProcessUtil).
// The service runs as SYSTEM and starts processes in the user's session; the example host runs as the user,
// so the processes are started as its own children (System.Diagnostics.Process), their command line read as Windows reads it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public sealed class ProcessLauncher : IDisposable
    {
        private readonly List<Process> _launched = new List<Process>();

        public Process LaunchProcess(string fileName, string arguments, bool visible) =>
            LaunchUserProcess(fileName, arguments, null, visible, false);

        /// <summary>Starts a process in the user's session; elevated asks for the user's full (admin) token.</summary>
        public Process LaunchUserProcess(string fileName, string arguments, string workingDirectory, bool visible, bool elevated)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, WindowsArguments(arguments))
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WorkingDirectory = workingDirectory ?? string.Empty
            });
            _launched.Add(process);
            return process;
        }

        /// <summary>
        /// The command line as Windows hands it to the program: Mono splits it as a shell does, where a backslash escapes
        /// the next character, so each backslash that does not escape a quote is doubled (a hardware id keeps its "\").
        /// </summary>
        private static string WindowsArguments(string arguments) =>
            System.Text.RegularExpressions.Regex.Replace(arguments ?? string.Empty, @"\\(?!"")", @"\\");

        public void Dispose()
        {
            foreach (Process process in _launched)
                process.Dispose();
            _launched.Clear();
        }
    }

    public static class ProcessHelper
    {
        /// <summary>
        /// The program file of the process, as Windows names it. Mono runs a program as "mono [options] program.exe":
        /// its image is mono, the program is the file of the first other argument, mapped into the process.
        /// </summary>
        public static string GetProcessFullPath(int pid)
        {
            string image;
            using (Process process = Process.GetProcessById(pid))
                image = process.MainModule?.FileName;
            if (image == null || !Path.GetFileName(image).StartsWith("mono") || !File.Exists($"/proc/{pid}/cmdline"))
                return image;
            string program = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
            if (string.IsNullOrEmpty(program))
                return image;
            return File.ReadAllLines($"/proc/{pid}/maps").Where(line => line.Contains("/")).Select(line => line.Substring(line.IndexOf('/')))
                .FirstOrDefault(file => file.EndsWith("/" + Path.GetFileName(program))) ?? image;
        }
    }

    public static class ProcPrivilegeHelper
    {
        /// <summary>
        /// Enables or disables a privilege (SeXxxPrivilege) of the service's token. Mono has no token privileges:
        /// the call reports whether the process runs with the rights such a privilege stands for (root).
        /// </summary>
        public static bool SetProcessPrivilege(string privilege, bool enable)
        {
            bool admin = Environment.UserName == "root";
            LogUtil.Logger.Trace($"SetProcessPrivilege {privilege} {enable}: {admin}");
            return admin;
        }
    }
}
