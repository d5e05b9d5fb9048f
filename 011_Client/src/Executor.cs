/*
 * Runs one installer step for an update in one of two ways: it installs a driver from an INF file,
 * or it launches a command through ProcessLauncher. ExecuteCommand is the entry point. INF types
 * go to DiDriverInstall64 after a signature check, or to DllImportWrapper delegates. Other types
 * locate the file and its working directory, then adjust Program Files environment variables to
 * match the executable's bitness, and then launch it. The bitness comes from the PE header's
 * machine field, and the variables are set through a Win32 wrapper that checks names and values
 * first. Results are reported through shared EnvironmentManager.Instance properties.
 */
using Common.telrevex_util;
using Evritra.CertificateValidation;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Tvsu.Util;
using Telrevex.Util;
using Tvsu.Environment;
using System.Windows.Forms;

namespace Tvsu.Engine
{
    public class Executor
    {
        /// <summary>
        /// Win32 SetEnvironmentVariable changes this process's own environment, and a null value
        /// deletes the variable. SetLastError lets the wrapper read the failure code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetEnvironmentVariable", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetEnvironmentVariableNative(string lpName, string lpValue);

        /// <summary>
        /// Static, so each INF-type call overwrites the hardware ID from the previous one.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private static string hardwareId;

        /// <summary>
        /// INF path of the latest INF-type call, passed to whichever driver route is taken.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private static string infFilePath;

        private const string ARGUMENTS = "/arguments";
        /// <summary>
        /// The caller's type string is compared with ToString() of these names, so matching is
        /// exact and case-sensitive. Any string other than INF or INF_BY_COMPATIBLE_ID takes the
        /// launch path.
        /// </summary>
        private enum InstallType
        {
            COMMAND,
            SHELL,
            INF,
            INF_BY_COMPATIBLE_ID,
            Offer
        }

        private const string DIR = "/directory";

        private const string INSTALL_TYPE = "/type";

        private const string TIMEOUT = "/timeout";

        private const string HIDE_WINDOW = "/hide";

        private static string commandLine = null;

        private static string argumentsValue = null;

        private static string directoryPath = null;

        private static string installType = null;

        private static long timeout = 0;

        private static bool hideWindow = false;

        private static bool bRunAsSystem = false;
        /// <summary>
        /// Resolved once, at type initialization, relative to the folder of the executing assembly.
        /// </summary>
        private static string DiDriverInstall64 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"resources\DiDriverInstall64\DiDriverInstall64.exe");


        private static bool DirectoryExists(string dir)
        {
            return (new DirectoryInfo(dir)).Exists;
        }

        /// <summary>
        /// Returns 1, 0 or -1 for INF installs, and otherwise the launcher's result. Int32.MinValue
        /// means an exception was swallowed before any result was set. dir must not be null,
        /// because the quote stripping runs outside the try.
        /// </summary>
        public static int ExecuteCommand(string dir, string cmd, string args, string _installType, bool hide)
        {
            int res = Int32.MinValue;
            string path = "";
            // Quotes are stripped so that a quoted folder still passes the existence check. If the
            // folder is missing, path stays empty.
            dir = dir.Replace("\"", "");
            try
            {
                if (DirectoryExists(dir))
                {
                    path = dir;
                }
                // A null or empty type defaults to COMMAND, which takes the launch path.
                if (_installType == null || _installType == "")
                {
                    _installType = "COMMAND";
                }
                if (_installType == InstallType.INF.ToString() || _installType == InstallType.INF_BY_COMPATIBLE_ID.ToString())
                {
                    infFilePath = cmd;
                    // If path is empty because the folder was missing, this throws, the catch
                    // swallows it, and the method returns Int32.MinValue.
                    Directory.SetCurrentDirectory(path);
                    hardwareId = args;
                    // Set before any install is tried, so it stays true even when every driver
                    // route returns 0.
                    EnvironmentManager.Instance.IsInstallerExecuted = true;
                    // On Windows 10 and later both INF types take the same routes and hardwareId
                    // is ignored. Below 10, the type decides whether args is used as a hardware ID
                    // or a compatible ID.
                    if (Tools.GetOSVersionMajor() >= 10)
                    {
                        if (System.Environment.Is64BitOperatingSystem)
                        {
                            try
                            {
                                // The INF path is the tool's whole argument string. An exception
                                // from starting or waiting on the tool becomes 0, while a failed
                                // signature check or a nonzero exit code gives -1.
                                return ExecuteDiDriverInstall64(DiDriverInstall64, infFilePath);
                            }
                            catch (Exception)
                            {
                                return 0;
                            }
                        }
                        // A null delegate counts as a failed install and falls through to return
                        // 0.
                        if (DllImportWrapper.updateDriverByDiAPIFunc != null && DllImportWrapper.updateDriverByDiAPIFunc(infFilePath))
                        {
                            return 1;
                        }
                    }
                    else if (_installType == InstallType.INF.ToString())
                    {
                        if (DllImportWrapper.updateDriverForPlugAndPlayDevicesFunc != null && DllImportWrapper.updateDriverForPlugAndPlayDevicesFunc(hardwareId, infFilePath))
                            return 1;
                    }
                    else if (DllImportWrapper.updateDriverByCompatibleIDFunc != null && DllImportWrapper.updateDriverByCompatibleIDFunc(hardwareId, infFilePath))
                    {
                        return 1;
                    }
                    return 0;
                }
                new System.Diagnostics.Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Three lookups are tried in order: cmd inside the package folder; cmd as a full
                // or current-directory path, split into folder and name; and the last segment of
                // cmd inside the package folder. If none matches, WorkingDirectory stays empty.
                if (File.Exists(path + @"\" + cmd))
                {
                    startInfo.WorkingDirectory = path;
                }
                else if (File.Exists(cmd))
                {
                    path = Path.GetDirectoryName(cmd);
                    cmd = Path.GetFileName(cmd);
                    startInfo.WorkingDirectory = path;
                }
                else if (File.Exists(path + @"\" + cmd.Substring(cmd.LastIndexOf(@"\") + 1, (cmd.Length - 1) - cmd.LastIndexOf(@"\"))))
                {
                    startInfo.WorkingDirectory = path;
                    cmd = cmd.Substring(cmd.LastIndexOf(@"\") + 1, (cmd.Length - 1) - cmd.LastIndexOf(@"\"));
                }
                if (args == null || args == "")
                {
                    startInfo.FileName = cmd;
                }
                else
                {
                    startInfo.FileName = cmd;
                    startInfo.Arguments = args;
                }
                startInfo.CreateNoWindow = hide;
                startInfo.WindowStyle = hide ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
                if (_installType == InstallType.SHELL.ToString())
                {
                    startInfo.UseShellExecute = true;
                }
                // Only on 64-bit Windows, and based on the bitness of path\cmd. The variables are
                // changed in this process and are not restored after the launch, so later calls
                // see them.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    AddEnvironmentVariables(Path.Combine(path, cmd));
                }

                startInfo.UseShellExecute = false;
                // Path.Combine returns FileName unchanged when WorkingDirectory is empty, so a
                // file that none of the lookups found is passed as given.
                startInfo.FileName = Path.Combine(startInfo.WorkingDirectory, startInfo.FileName);

                bool IsFound                = false;
                string ProcessName          = string.Empty;
                // Cleared first, so a launch that throws leaves an empty description rather than
                // one from a previous call.
                EnvironmentManager.Instance.InstallResultDesc = string.Empty;
                // The launcher fills IsFound and ProcessName by ref. Its show-window flag is the
                // inverse of hide.
                res = ProcessLauncher.LaunchSystemProcessInUserSession(startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory, !startInfo.CreateNoWindow, ref IsFound, ref ProcessName, false);
                // WorkingDirectory differs from path only when no lookup found the file and the
                // package folder exists. In that case, a 1619 result retries once with the package
                // folder as working directory, and FileName is not recombined.
                if (1619 == res)
                {
                    if (startInfo.WorkingDirectory != path)
                    {
                        startInfo.WorkingDirectory = path;
                        res = ProcessLauncher.LaunchSystemProcessInUserSession(startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory, !startInfo.CreateNoWindow, ref IsFound, ref ProcessName, false);
                    }
                }
              
                string file_name = string.Empty;
                if(startInfo.FileName.IndexOf(@"\") != -1) 
                {
                    file_name = System.IO.Path.GetFileName(startInfo.FileName);
                }
                else
                {
                    file_name = startInfo.FileName;
                }

                // The match is a case-insensitive substring test. For example, InstallerName
                // "C:\pkg\Setup.exe" contains file_name "setup.exe", so the installer is marked
                // executed. InstallerName is then cleared, and an empty name never contains a
                // non-empty file name, so later calls cannot match it.
                if (IsFound && !String.IsNullOrEmpty(file_name) && EnvironmentManager.Instance.InstallerName.ToLower().Contains(file_name.ToLower()))
                {
                        EnvironmentManager.Instance.IsInstallerExecuted = true;
                        EnvironmentManager.Instance.InstallerName = string.Empty;
                }

                EnvironmentManager.Instance.InstallResultDesc = ProcessName;
            }
            catch (Exception)
            {

            }
            return res;
        }
        /// <summary>
        /// Starts exePath only when the signature check passes, then blocks until the process
        /// exits. Exit code 0 becomes 1, and any other exit code becomes -1. A missing or
        /// unverified file also gives -1, without starting anything.
        /// </summary>
        public static int ExecuteDiDriverInstall64(string exePath, string arguments)
        {
            int result = -1;
            if (ValidateEvritraSignature(exePath))
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(new ProcessStartInfo(exePath, arguments));
                process.WaitForExit();
                result = ((process.ExitCode == 0) ? 1 : (-1));
            }
            return result;
        }

        /// <summary>
        /// True only when the file exists and FileValidator.GetTrustStatus returns
        /// TrustStatus.Trusted. Every other status gives false.
        /// </summary>
        private static bool ValidateEvritraSignature(string file)
        {
            var result = false;
            if (File.Exists(file))
            {
                var status = FileValidator.GetTrustStatus(file);
                if (status == TrustStatus.Trusted)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// This method will ensure that any 64bit-specific EV's are in place
        /// for an installer, based on the required bitness of that installer.
        /// </summary>
        /// <param name="fileName">The name of the file to which the EV's apply.</param>
        private static void AddEnvironmentVariables(string fileName)
        {
            // A width of 0 (not an .exe, unreadable, or an unlisted machine type) leaves the
            // environment unchanged.
            switch (GetExeRequiredAddressWidth(fileName))
            {
                case 32:
                    Add32bitEVs();
                    break;
                case 64:
                    Add64bitEVs();
                    break;
                default:
                    break;
            }
        }
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const UInt32 SWP_NOSIZE = 0x0001;
        const UInt32 SWP_NOMOVE = 0x0002;
        const UInt32 SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Method for adding 32-bit environment variables if required
        /// </summary>
        private static void Add32bitEVs()
        {
            // Only missing variables are created, and existing ones are kept. The (x86) variable
            // copies the base value, and the W6432 variable gets that value with " (x86)" removed.
            // For example, "C:\Program Files (x86)" becomes "C:\Program Files".
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable(@"CommonProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable(@"CommonProgramFiles(x86)") == null) { SetEnvironmentVariable("CommonProgramFiles(x86)", System.Environment.GetEnvironmentVariable(@"CommonProgramFiles")); }
                if (System.Environment.GetEnvironmentVariable(@"CommonProgramW6432") == null) { SetEnvironmentVariable("CommonProgramW6432", System.Environment.GetEnvironmentVariable(@"CommonProgramFiles").Replace(" (x86)", "")); }
            }

            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable(@"ProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable(@"ProgramFiles(x86)") == null) { SetEnvironmentVariable("ProgramFiles(x86)", System.Environment.GetEnvironmentVariable(@"ProgramFiles")); }
                if (System.Environment.GetEnvironmentVariable(@"ProgramW6432") == null) { SetEnvironmentVariable("ProgramW6432", System.Environment.GetEnvironmentVariable(@"ProgramFiles").Replace(" (x86)", "")); }
            }
        }

        /// <summary>
        /// Method for adding 64-bit environment variables if required
        /// </summary>
        private static void Add64bitEVs()
        {
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable(@"CommonProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable(@"CommonProgramFiles(x86)") == null) { SetEnvironmentVariable("CommonProgramFiles(x86)", System.Environment.GetEnvironmentVariable(@"CommonProgramFiles")); }
                // Unlike the 32-bit case, the base variable itself is overwritten with " (x86)"
                // removed. The (x86) variable is first filled from the old value if it was
                // missing.
                SetEnvironmentVariable("CommonProgramFiles", System.Environment.GetEnvironmentVariable(@"CommonProgramFiles").Replace(" (x86)", ""));
            }

            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable(@"ProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable(@"ProgramFiles(x86)") == null) { SetEnvironmentVariable("ProgramFiles(x86)", System.Environment.GetEnvironmentVariable(@"ProgramFiles")); }
                SetEnvironmentVariable("ProgramFiles", System.Environment.GetEnvironmentVariable(@"ProgramFiles").Replace(" (x86)", ""));
            }
        }

        /// <summary>
        /// Method for checking the validity of a string
        /// </summary>
        /// <param name="value">Name of the environment variable to check</param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(string value)
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// Method for setting an environment variable
        /// </summary>
        public static void SetEnvironmentVariable(string variable, string value)
        {
            // Invalid names throw here, before the native call is made.
            CheckEnvironmentVariableName(variable);
            new EnvironmentPermission(PermissionState.Unrestricted).Demand();

            // An empty value, or one starting with NUL, becomes null, which makes the native call
            // delete the variable.
            if (IsNullOrEmpty(value) || (value[0] == '\0'))
            {
                value = null;
            }
            else
            {
                // 0x7fff is 32767, so values of that length or longer are rejected.
                if (value.Length >= 0x7fff)
                {
                    throw new ArgumentException("Argument_LongEnvVarValue");
                }
            }
            if (!SetEnvironmentVariableNative(variable, value))
            {
                int lastError = Marshal.GetLastWin32Error();
                // One specific error code returns silently, a second becomes the long-value
                // ArgumentException, and any other code throws with the Win32 message text.
                switch (lastError)
                {
                    case 0xcb:
                        return;

                    case 0xce:
                        throw new ArgumentException("Argument_LongEnvVarValue");
                }
                throw new ArgumentException(new Win32Exception(lastError).Message);
            }

        }

        /// <summary>
        /// Method for checking the validity of an environment variable name.
        /// </summary>
        /// <param name="variable">Name of the environment variable to check</param>
        private static void CheckEnvironmentVariableName(string variable)
        {
            if (variable == null)
            {
                throw new ArgumentNullException("variable");
            }
            if (variable.Length == 0)
            {
                throw new ArgumentException("Argument_StringZeroLength", "variable");
            }
            if (variable[0] == '\0')
            {
                throw new ArgumentException("Argument_StringFirstCharIsZero", "variable");
            }
            if (variable.Length >= 0x7fff)
            {
                throw new ArgumentException("Argument_LongEnvVarValue");
            }
            // '=' separates name from value in an environment block, so a name cannot contain it.
            if (variable.IndexOf('=') != -1)
            {
                throw new ArgumentException("Argument_IllegalEnvVarName");
            }
        }

        /// <summary>
        /// Method for determining the addressing width required for
        /// an operation file.
        /// </summary>
        /// <param name="fileName">The name of the file</param>
        /// <returns></returns>
        private static int GetExeRequiredAddressWidth(string fileName)
        {
            //checks the extension anyway
            if (Path.GetExtension(fileName) == string.Empty)
            {
                // A path without an extension, such as "setup", is probed as "setup.exe". Any
                // other extension, such as ".msi", returns 0 without opening the file.
                fileName = fileName + ".exe";
            }
            else
            {
                if (Path.GetExtension(fileName).ToLower() != ".exe")
                {
                    return 0;
                }
            }

            try
            {
                // A missing or unreadable file throws, and the catch below turns that into 0.
                using (FileStream fs = new FileStream(fileName, FileMode.Open))
                {
                    const int PE_HEADER_LOCATION_OFFSET = 60;
                    const int ADDITIONAL_SEEK_BYTES = 4;
                    const int MACHINE_TYPE_SIZE = 2;
                    byte[] bytes = new byte[64];
                    fs.Read(bytes, 0, 64);
                    // Offset 60 of the DOS header holds the PE header offset. Adding 4 for the
                    // "PE\0\0" signature and 2 for the machine field gives the end of that field.
                    // For example, a header at 128 gives readpointer 134, the file is reread from
                    // 0 for 134 bytes, and the machine type is the UInt16 at 132.
                    int readpointer = BitConverter.ToInt32(bytes, PE_HEADER_LOCATION_OFFSET) + ADDITIONAL_SEEK_BYTES + MACHINE_TYPE_SIZE;
                    bytes = new byte[readpointer];
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Read(bytes, 0, readpointer);
                    // Any machine type not listed falls out of the switch and returns 0.
                    switch (BitConverter.ToUInt16(bytes, readpointer - MACHINE_TYPE_SIZE))
                    {
                        case 0x014c: // IMAGE_FILE_MACHINE_I386:
                            return 32;
                        case 0x0200: // IMAGE_FILE_MACHINE_IA64 (cannot run on XP)
                            return 64;
                        case 0x8664: // IMAGE_FILE_MACHINE_AMD64:
                            return 64;
                    }
                }
            }
            catch (Exception)
            {
                // Lets assume that if an exception occurred the file might possible not be an executable
            }
            return 0;
        }
    }
}
