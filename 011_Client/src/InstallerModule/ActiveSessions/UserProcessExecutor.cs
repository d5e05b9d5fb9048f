/*
 * Carries out one install request inside the current process, either as a driver INF install or as
 * a command line. ExecuteCommand is the only entry point: it strips quotes from the directory and
 * treats a missing directory as empty. The INF path calls native driver-update functions, or on
 * 64-bit systems from major version 10 a signature-checked helper executable. The command path
 * resolves the executable file, adjusts program-files environment variables on 64-bit systems to
 * match the file's PE machine type, then launches it directly for administrators or, for other
 * users, through a file handshake that writes the command line, creates a flag file, polls every
 * 500 ms for a result flag and reads the exit code from a result file. The INF path and device ID
 * live in static fields that each call overwrites.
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
using System.Threading;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    public class UserProcessExecutor
    {
        private static string commandLine = null;
        private static string argumentsValue = null;
        private static string directoryPath = null;
        private static string installType = null;
        private static long timeout = 0L;
        private static bool hideWindow = false;
        private static bool bRunAsSystem = false;


        // if it's INF use this value
        [MarshalAs(UnmanagedType.LPStr)]
        private static string hardwareId;
        /// <summary>
        /// Set by ExecuteCommand for each INF request and shared by all callers because the field
        /// is static.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private static string infFilePath;

        // Available parameters for this program.
        private const string ARGUMENTS = "/arguments";
        private const string DIR = "/directory";
        private const string INSTALL_TYPE = "/type";
        private const string TIMEOUT = "/timeout";
        private const string HIDE_WINDOW = "/hide";

        // TVSU logger
        private static TvsuLogger logger = TvsuLogger.Instance;
        // Installation Types
        private enum InstallType { COMMAND, SHELL, INF, INF_BY_COMPATIBLE_ID, Offer }

        /// <summary>
        /// Native kernel32 call, searched for only in System32; SetLastError lets
        /// SetEnvironmentVariable read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetEnvironmentVariable", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetEnvironmentVariableNative(string lpName, string lpValue);

        /// <summary>
        /// INF requests return 1 on success and 0 on failure, and the 64-bit helper gives 1 or -1.
        /// Command requests return the child or handshake exit code. Anything that throws inside
        /// the try leaves the current value, usually int.MinValue, because the catch discards the
        /// exception.
        /// </summary>
        public static int ExecuteCommand(string dir, string cmd, string args, string _installType, bool hide)
        {
            int result = int.MinValue;
            string directory = "";
            // Runs before the try, so a null dir throws to the caller. Quotes are removed so a
            // quoted path such as "C:\Pkg" still passes the existence check.
            dir = dir.Replace("\"", "");
            try
            {
                // A missing directory leaves directory as the empty string, which the later path
                // joins treat as no prefix.
                if (DirectoryExists(dir))
                    directory = dir;

                if (_installType == null || _installType == "")
                    _installType = InstallType.COMMAND.ToString();

                if (_installType == InstallType.INF.ToString() ||
                        _installType == InstallType.INF_BY_COMPATIBLE_ID.ToString())
                {
                    infFilePath = cmd;
                    // With an empty directory this throws ArgumentException, so an INF request for
                    // a missing folder ends in the catch with int.MinValue.
                    Directory.SetCurrentDirectory(directory);
                    hardwareId = args;

                    #region With Admin privileges
                    // From major version 10 on 64-bit systems the helper's result is returned
                    // directly and the native functions are never tried; hardwareId is not passed
                    // to the helper. A helper start that throws returns 0.
                    if (Tools.GetOSVersionMajor() >= 10)
                    {
                        if (System.Environment.Is64BitOperatingSystem)
                        {
                            try
                            {
                                return ExecuteDiDriverInstall64(DiDriverInstall64, infFilePath);
                            }
                            catch (Exception)
                            {
                                return 0;
                            }
                        }
                        // A null function pointer counts as failure and falls through to return 0,
                        // the same as a false result.
                        if (DllImportWrapper.updateDriverByDiAPIFunc != null &&
                                DllImportWrapper.updateDriverByDiAPIFunc.Invoke(infFilePath))
                            return 1;
                    }
                    else
                    {
                        // INF installs match by hardware ID and INF_BY_COMPATIBLE_ID by compatible
                        // ID; both pass the same inf path.
                        if ((_installType == InstallType.INF.ToString()))
                        {
                            if (DllImportWrapper.updateDriverForPlugAndPlayDevicesFunc != null &&
                                DllImportWrapper.updateDriverForPlugAndPlayDevicesFunc.Invoke(hardwareId, infFilePath))
                                return 1;
                        }
                        else
                        {
                            if (DllImportWrapper.updateDriverByCompatibleIDFunc != null &&
                                DllImportWrapper.updateDriverByCompatibleIDFunc.Invoke(hardwareId, infFilePath))
                                return 1;
                        }
                    }
                    #endregion

                    // return error
                    return 0;

                }
                else
                {
                    string executableDirectory = String.Empty;
                    string executableCommand = String.Empty;
                    string executableArguments = String.Empty;

                    // Resolution order: cmd inside directory, then cmd as a full path, then only
                    // cmd's file name inside directory. The name is taken after the last
                    // backslash: for "C:\Tools\setup.exe" (length 18) the index is 8, so
                    // Substring(9, 18 - 1 - 8) yields "setup.exe" and directory becomes
                    // "C:\Tools". If none exists, executableDirectory stays empty and cmd is left
                    // as given.
                    if (System.IO.File.Exists(directory + @"\" + cmd))
                        executableDirectory = directory;
                    else if (System.IO.File.Exists(cmd))
                    {
                        directory = cmd.Substring(0, cmd.LastIndexOf(@"\"));
                        cmd = cmd.Substring(cmd.LastIndexOf(@"\") + 1, cmd.Length - 1 - cmd.LastIndexOf(@"\"));
                        executableDirectory = directory;
                    }
                    else if (System.IO.File.Exists(directory + @"\" + cmd.Substring(cmd.LastIndexOf(@"\") + 1, cmd.Length - 1 - cmd.LastIndexOf(@"\"))))
                    {
                        executableDirectory = directory;
                        cmd = cmd.Substring(cmd.LastIndexOf(@"\") + 1, cmd.Length - 1 - cmd.LastIndexOf(@"\"));
                    }

                    // Arguments stay String.Empty when args is null or empty, so the command line
                    // then carries no argument text.
                    if (string.IsNullOrEmpty(args))
                    {
                        executableCommand = cmd;
                    }
                    else
                    {
                        executableCommand = cmd;
                        executableArguments = args;
                    }

                    // Only on 64-bit systems. The changes apply to this process, are inherited by
                    // children it starts later, and are not restored afterwards.
                    if (System.Environment.Is64BitOperatingSystem)
                    {
                        AddEnvironmentVariables(System.IO.Path.Combine(directory, cmd));
                    }
                    // With an empty executableDirectory the command stays as resolved above.
                    executableCommand = System.IO.Path.Combine(executableDirectory, executableCommand);

                    #region With Admin privileges

                    // A missing admin-check function is treated like a standard user and takes the
                    // file handshake below.
                    if (DllImportWrapper.IsCurrentLoggedUserAdministratorFunc != null && DllImportWrapper.IsCurrentLoggedUserAdministratorFunc.Invoke())
                    {
                        logger.Info("UserProcessInstaller - Current user is administrator user, start to execute command");
                        int nErrorCode = int.MinValue;
                        // The command line is the quoted executable, a space, then the arguments,
                        // e.g. "\"C:\Pkg\setup.exe\" /s". If CreateChildProcessFunc is null,
                        // result stays int.MinValue.
                        if (DllImportWrapper.CreateChildProcessFunc != null)
                            result = DllImportWrapper.CreateChildProcessFunc.Invoke(executableDirectory, null, "\"" + executableCommand + "\" " + executableArguments, hide, ref nErrorCode);
                        // The error code is logged only when the native call changed it from its
                        // int.MinValue start.
                        if (int.MinValue != nErrorCode)
                            logger.Info("UserProcessInstaller CreateChildProcess errorcode " + nErrorCode);
                    }
                    #endregion

                    #region With rundll32 execution
                    else
                    {
                        logger.Info("UserProcessInstaller - Current user is standard user, start to execute command with rundll32");

                        bool bWriteSuccess = false;
                        // Overwrites the command file rather than appending. The flag file is
                        // created only after this file is closed, so the flag never appears before
                        // the full command line is written.
                        using (System.IO.StreamWriter writer = new System.IO.StreamWriter(EnvironmentManager.InstallcommandFilePath, false))
                        {
                            writer.WriteLine("\"" + executableCommand + "\" " + executableArguments);
                            bWriteSuccess = true;
                            writer.Close();
                        }

                        //创建Command文件
                        using (System.IO.FileStream fs = System.IO.File.Create(EnvironmentManager.CommandFlagFilePath))
                        {
                            fs.Close();
                        }
                        if (bWriteSuccess)
                        {
                            bool bRc = true;
                            // Polls every 500 ms, with no time limit, until the result flag
                            // appears.
                            while (bRc)
                            {
                                if (System.IO.File.Exists(EnvironmentManager.RcFlagFilePath))
                                {
                                    // After the flag appears the code waits another 500 ms, then
                                    // reads the first line as the exit code. An empty file yields
                                    // 0, because Convert.ToInt32 returns 0 for a null string, and
                                    // a missing result file leaves int.MinValue.
                                    Thread.Sleep(500);
                                    bRc = false;
                                    if (System.IO.File.Exists(EnvironmentManager.InstallRCFilePath))
                                    {
                                        using (StreamReader sr = new StreamReader(EnvironmentManager.InstallRCFilePath))
                                        {
                                            result = Convert.ToInt32(sr.ReadLine());
                                            logger.Info("UserProcessInstaller - After install with rundll32 - output is: " + result);
                                            sr.Close();
                                        }
                                        System.IO.File.Delete(EnvironmentManager.InstallRCFilePath);
                                    }
                                    // The result file and the flag are both deleted, so the next
                                    // request starts with no stale flag.
                                    System.IO.File.Delete(EnvironmentManager.RcFlagFilePath);
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(500);
                                }
                            }
                        }
                    }
                    #endregion
                }


            }
            // File does not exist or is not accessible.

            catch (Exception)
            {
            }

            // Also reached after a swallowed exception, returning whatever result was set before
            // the throw.
            return result;
        }

        /// <summary>
        /// Returns 1 when the helper exits with code 0, and -1 for any other exit code or when the
        /// signature check fails. It blocks until the process ends, and a failed Process.Start
        /// throws to the caller.
        /// </summary>
        public static int ExecuteDiDriverInstall64(string exePath, string arguments)
        {
            int result = -1;

            if (ValidateEvritraSignature(exePath))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments);
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
                process.WaitForExit();
                result = process.ExitCode == 0 ? 1 : -1;
            }

            return result;
        }

        /// <summary>
        /// Computed once at type initialization as the assembly's folder plus
        /// \resources\DiDriverInstall64\DiDriverInstall64.exe.
        /// </summary>
        private static string DiDriverInstall64 = Path.Combine((Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\resources"),  @"DiDriverInstall64\DiDriverInstall64.exe");

        /// <summary>
        /// True only when the file exists and FileValidator.GetTrustStatus reports Trusted; a
        /// missing file returns false without calling the validator.
        /// </summary>
        public static bool ValidateEvritraSignature(string file)
        {
            bool result = false;
            if (File.Exists(file))
            {
                TrustStatus status = FileValidator.GetTrustStatus(file);
                if (status == TrustStatus.Trusted)
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// Width 0 (not an exe, unreadable, or an unlisted machine type) changes nothing.
        /// </summary>
        private static void AddEnvironmentVariables(string fileName)
        {
            switch (GetExeRequiredAddressWidth(fileName))
            {
                case 32:
                    Add32bitEVs();
                    break;

                case 64:
                    Add64bitEVs();
                    break;
            }
        }

        /// <summary>
        /// Only fills in missing variables. Example: ProgramFiles "C:\Program Files (x86)" with no
        /// ProgramW6432 sets ProgramW6432 to "C:\Program Files"; values already present are kept.
        /// </summary>
        private static void Add32bitEVs()
        {
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable("CommonProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable("CommonProgramFiles(x86)") == null)
                    SetEnvironmentVariable("CommonProgramFiles(x86)", System.Environment.GetEnvironmentVariable("CommonProgramFiles"));
                if (System.Environment.GetEnvironmentVariable("CommonProgramW6432") == null)
                    SetEnvironmentVariable("CommonProgramW6432", System.Environment.GetEnvironmentVariable("CommonProgramFiles").Replace(" (x86)", ""));
            }
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable("ProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") == null)
                    SetEnvironmentVariable("ProgramFiles(x86)", System.Environment.GetEnvironmentVariable("ProgramFiles"));
                if (System.Environment.GetEnvironmentVariable("ProgramW6432") == null)
                    SetEnvironmentVariable("ProgramW6432", System.Environment.GetEnvironmentVariable("ProgramFiles").Replace(" (x86)", ""));
            }
        }

        /// <summary>
        /// Unlike the 32-bit variant, this overwrites ProgramFiles and CommonProgramFiles. The
        /// (x86) copy is made first from the unstripped value, so "C:\Program Files (x86)" ends up
        /// in ProgramFiles(x86) and "C:\Program Files" in ProgramFiles.
        /// </summary>
        private static void Add64bitEVs()
        {
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable("CommonProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable("CommonProgramFiles(x86)") == null)
                    SetEnvironmentVariable("CommonProgramFiles(x86)", System.Environment.GetEnvironmentVariable("CommonProgramFiles"));
                SetEnvironmentVariable("CommonProgramFiles", System.Environment.GetEnvironmentVariable("CommonProgramFiles").Replace(" (x86)", ""));
            }
            if (!IsNullOrEmpty(System.Environment.GetEnvironmentVariable("ProgramFiles")))
            {
                if (System.Environment.GetEnvironmentVariable("ProgramFiles(x86)") == null)
                    SetEnvironmentVariable("ProgramFiles(x86)", System.Environment.GetEnvironmentVariable("ProgramFiles"));
                SetEnvironmentVariable("ProgramFiles", System.Environment.GetEnvironmentVariable("ProgramFiles").Replace(" (x86)", ""));
            }
        }

        public static bool IsNullOrEmpty(string value)
        {
            return (value == null || value.Length == 0);
        }

        /// <summary>
        /// An empty value, or one starting with NUL, is sent as null, which makes the native call
        /// delete the variable. Values of 0x7fff characters or more are rejected before the call.
        /// On native failure one error code is ignored, another is reported as an over-long value,
        /// and the rest become an ArgumentException carrying the Win32 message.
        /// </summary>
        public static void SetEnvironmentVariable(string variable, string value)
        {
            CheckEnvironmentVariableName(variable);
            // Requires unrestricted EnvironmentPermission from callers; a denied demand throws
            // SecurityException.
            new EnvironmentPermission(PermissionState.Unrestricted).Demand();
            if ((IsNullOrEmpty(value)) || (value[0] == '\0'))
            {
                value = null;
            }
            else if (value.Length >= 0x7fff)
            {
                throw new ArgumentException("Argument_LongEnvVarValue");
            }
            if (!SetEnvironmentVariableNative(variable, value))
            {
                int errorCode = Marshal.GetLastWin32Error();
                switch (errorCode)
                {
                    case 0xcb:
                        return;

                    case 0xce:
                        throw new ArgumentException("Argument_LongEnvVarValue");
                }
                throw new ArgumentException(new Win32Exception(errorCode).Message);
            }
        }

        /// <summary>
        /// Rejects a null, empty or NUL-leading name, one of 0x7fff characters or more, and any
        /// name containing '='.
        /// </summary>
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
            if (variable.IndexOf('=') != -1)
            {
                throw new ArgumentException("Argument_IllegalEnvVarName");
            }
        }

        /// <summary>
        /// Returns 32, 64 or 0. A name without an extension gets ".exe" appended, and any other
        /// extension returns 0.
        /// </summary>
        private static int GetExeRequiredAddressWidth(string fileName)
        {
            if (System.IO.Path.GetExtension(fileName) == String.Empty)
            {
                fileName += ".exe";
            }
            else if (System.IO.Path.GetExtension(fileName).ToLower() != ".exe")
            {
                return 0;
            }
            try
            {
                // Without a FileAccess argument this asks for read-write access, so a file that
                // cannot be opened that way, like a missing one, returns 0 through the catch.
                using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open))
                {
                    byte[] buffer = new byte[64];
                    fs.Read(buffer, 0, 64);
                    // In the PE format, offset 60 holds the PE header offset; adding 4 for the
                    // signature and 2 for the machine field gives the byte count to read. Example:
                    // a header at 0x80 (128) gives sig 134, and the machine value comes from bytes
                    // 132 and 133.
                    int sig = BitConverter.ToInt32(buffer, 60) + 4 + 2;
                    buffer = new byte[sig];
                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                    fs.Read(buffer, 0, sig);
                    switch (BitConverter.ToUInt16(buffer, sig - 2))
                    {
                        case 0x14c:
                            return 32; //machine = IMAGE_FILE_MACHINE_I386;

                        case 0x200:
                            return 64; //machine = IMAGE_FILE_MACHINE_IA64;

                        case 0x8664:
                            return 64; //machine = IMAGE_FILE_MACHINE_AMD64;

                        default:
                            return 0;//machine = IMAGE_FILE_MACHINE_UNKNOWN;
                    }
                }
            }
            catch (Exception)
            {
                // Short files, negative header offsets and IO errors all end here with 0.
                return 0;
            }
        }

        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// The DirectoryInfo constructor throws for an empty string, which the caller's catch turns
        /// into int.MinValue.
        /// </summary>
        private static bool DirectoryExists(string dir)
        {
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dir);
            return di.Exists;
        }
    }
}
