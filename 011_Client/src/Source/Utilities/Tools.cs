/*
 * Collects machine and software facts on Windows. BIOS, embedded-controller and OS versions come
 * from WMI queries. File versions are read with or without WOW64 redirection, registry strings
 * through raw Win32 calls, and driver and firmware versions from lists parsed by EgatherManager.
 * IsVantage3Running checks whether a packaged process with one of the listed family names is
 * running. Tools' static helpers share one logger and two cached OS-version fields;
 * EnsureWMIWorking probes WMI and on any exception calls RestartWMIService, which uses
 * GetServiceProcessId to kill the winmgmt host and then starts the service again.
 * VersionUtilities' 32-bit and 64-bit file readers fall back on each other, and UpdateXMLFailure
 * rewrites a session XML file whose negative count encodes an error code.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using System.IO;
using System.Xml;

using Tvsu.Util.Log;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Egather;

using System.Xml.Serialization;

using System.Collections.Generic;

namespace Tvsu.Util
{
    public class Tools
    {
        // Constants
        private const string SPLASH_PROC_NAME = "tvsu.exe";
        /// <summary>
        /// GetPackageFamilyName returns this code when the process has no package identity;
        /// IsVantage3Running skips such processes right after the size query.
        /// </summary>
        private const Int64 APPMODEL_ERROR_NO_PACKAGE = 15700L;
        /// <summary>
        /// These three family names are compared case-insensitively with each running process's
        /// package family name in IsVantage3Running; a match on any one of them counts.
        /// </summary>
        private const string UAP_FAMILYNAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string UAP_FAMILYNAME_BETA = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        /// <summary>
        /// Second gate in IsVantage3Running: a family-name match only stands if a process with this
        /// name also exists, as found by Process.GetProcessesByName.
        /// </summary>
        private const string CONSUMERVANTAGE_PROCESSNAME = "EvritraVantage";
        private const string UAP_VANTAGE_LE_FAMILYNAME = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8"; // PV3_2 project VANTAGE3-8019 - Installer not launching Vantage UWP for Vantage 3.2 on Vantage 4.0 silent install

        // Flags
        public enum ProcessAccessFlags : uint
        {
            /// <summary>
            /// Windows process access rights passed to OpenProcess; only QueryLimitedInformation is
            /// used in this class, which is enough for GetPackageFamilyName.
            /// </summary>
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VirtualMemoryOperation = 0x00000008,
            VirtualMemoryRead = 0x00000010,
            VirtualMemoryWrite = 0x00000020,
            DuplicateHandle = 0x00000040,
            CreateProcess = 0x000000080,
            SetQuota = 0x00000100,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            QueryLimitedInformation = 0x00001000,
            Synchronize = 0x00100000
        }

        /// <summary>
        /// Win32 error set by the first QueryServiceStatusEx call in GetServiceProcessId when it is
        /// given no buffer; it means requiredSize now holds the needed byte count.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Info level that makes QueryServiceStatusEx fill a SERVICE_STATUS_PROCESS structure,
        /// whose dwProcessId is what GetServiceProcessId reads.
        /// </summary>
        internal const int SC_STATUS_PROCESS_INFO = 0;

        /// <summary>
        /// Reports whether the system has a connection; lpdwFlags receives connection-type flags,
        /// which IsNetworkAvailable ignores.
        /// </summary>
        [DllImport("wininet")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool InternetGetConnectedState(ref uint lpdwFlags, uint dwReserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, int processId);

        /// <summary>
        /// Called twice per process: with a null buffer to learn the name length in characters,
        /// then with a StringBuilder of that capacity to receive the name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern Int64 GetPackageFamilyName(IntPtr hProcess, ref UInt32 packageFamilyNameLength, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder packageFamilyName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool CloseHandle(IntPtr Handle);

        /// <summary>
        /// SetLastError lets GetServiceProcessId read the failure code after the first, buffer-less
        /// call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern bool QueryServiceStatusEx(
            SafeHandle hService,
            int infoLevel,
            IntPtr lpBuffer,
            uint cbBufSize,
            out uint pcbBytesNeeded);

        public static Font PlainFont
        {
            // Follows the system menu font, so it reflects the user's current display settings.
            get { return SystemInformation.MenuFont; }
        }

        /// <summary>
        /// Concatenates two arrays, list1 first. If one side is null, the other array itself is
        /// returned, not a copy; if both are null, an empty array is returned.
        /// </summary>
        public static Update[] JoinLists(Update[] list1, Update[] list2)
        {
            Update[] result;
            int length = 0;

            if (list1 == null)
            {
                if (list2 == null)
                {
                    result = new Update[length];
                }
                else
                {
                    result = list2;
                }
            }
            else
            {
                length += list1.Length;
                if (list2 == null)
                {
                    result = list1;
                }
                else
                {
                    // Example: lengths 2 and 3 give a 5-element array with list1 at indexes 0 to 1
                    // and list2 at indexes 2 to 4.
                    length += list2.Length;
                    result = new Update[length];
                    for (int i = 0; i < list1.Length; i++) result[i] = list1[i];
                    for (int j = 0; j < list2.Length; j++) result[list1.Length + j] = list2[j];
                }
            }
            return result;
        }

        public enum SchedulerLockOption
        {
            SHOW,
            HIDE,
            DISABLE
        };

        public enum YesNo
        {
            YES,
            NO
        };

        public enum Vendor
        {
            INVALID,
            EVRITRA,
            THINK
        };

        /// <summary>
        /// Shared by all Tools methods; EnsureWMIWorking logs through it before restarting WMI.
        /// </summary>
        private static TvsuLogger tvsuLogger = TvsuLogger.Instance;
        /// <summary>
        /// Cache for GetOSVersionMajor and GetOSVersionMinor, where -1 means not yet read. A failed
        /// TryParse stores 0, which then stays cached, while an exception before parsing leaves -1
        /// so the next call queries WMI again.
        /// </summary>
        private static int osversionmajor = -1;
        private static int osversionminor = -1;

        /// <summary>
        /// Disconnects the UNC session before exiting with code 0; Exit ends the process, so no
        /// code after a call to this runs.
        /// </summary>
        public static void SUExitEnvironment()
        {
            // First disconnect from UNC with Credentials no matter if connected or not.
            new Telrevex.UNC_Authenticator.UNCAuthenticator().Disconnect();
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Builds and initialises a new ETW logger on each call and logs the number in a fixed
        /// message; for example, 0 gives "0 critical updates found."
        /// </summary>
        public static void WriteETW(int i)
        {
            ETW.ETWLib etw = new ETW.ETWLib();
            etw.Init();

            etw.LogMessage(
                string.Format("{0} critical updates found.", i)
                );

        }

        /// <summary>
        /// Runs only on Windows 6.2 or later. It replaces appdata\session\criticalupdates.xml with
        /// a single criticalupdates element whose count attribute encodes errCode. Any lastUpdate
        /// attribute from the old file is carried over, and a zero count is logged to ETW at the
        /// end.
        /// </summary>
        public static void UpdateXMLFailure(int errCode)
        {
            if (IsWin8())
            {
                string appdata = EnvironmentManager.GetAppDataFolder();
                string strCriticalUpdatesFile = Path.Combine(appdata, "session", "criticalupdates.xml");
                string lastUpdateDate = "";

                if (!Directory.Exists(Path.GetDirectoryName(strCriticalUpdatesFile)))
                {
                    // The session folder may not exist yet, and Save below needs it.
                    Directory.CreateDirectory(Path.GetDirectoryName(strCriticalUpdatesFile));
                }

                // for error code 1, keep an existing file whose count is not negative
                if (errCode == 1 && File.Exists(strCriticalUpdatesFile))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(strCriticalUpdatesFile);
                    int iCount = 0;
                    // A count that fails to parse leaves iCount at 0, so the existing file is also
                    // kept in that case.
                    Int32.TryParse(xDoc.DocumentElement.SelectSingleNode("//criticalupdates").Attributes["count"].Value.ToString(), out iCount);
                    if (iCount >= 0)
                        return;

                }
                // Only the lastUpdate attribute is salvaged; a load failure is swallowed, so the
                // old file is still deleted and rewritten without it.
                if (File.Exists(strCriticalUpdatesFile))
                {
                    try
                    {
                        XmlDocument tmpDoc = new XmlDocument();
                        tmpDoc.Load(strCriticalUpdatesFile);
                        if (tmpDoc.DocumentElement.Attributes["lastUpdate"] != null)
                        {
                            lastUpdateDate = tmpDoc.DocumentElement.Attributes["lastUpdate"].InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    File.Delete(strCriticalUpdatesFile);
                }

                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xDec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement root = xmlDoc.DocumentElement;
                // The document has no root yet, so InsertBefore with a null reference node appends
                // the declaration, placing it ahead of the element appended below.
                xmlDoc.InsertBefore(xDec, root);

                XmlElement critNode = xmlDoc.CreateElement("criticalupdates");
                // Error codes 1 and 2 both become count -3 and code 3 becomes -2; any other code
                // writes the element with no count attribute.
                if (errCode == 1 || errCode == 2)
                {
                    critNode.SetAttribute("count", "-3");
                }
                else if (errCode == 3)
                {
                    critNode.SetAttribute("count", "-2");
                }
                if (lastUpdateDate != "")
                    critNode.SetAttribute("lastUpdate", lastUpdateDate);

                xmlDoc.AppendChild(critNode);

                xmlDoc.Save(strCriticalUpdatesFile);

                // Logged after every rewrite, whatever errCode was.
                WriteETW(0);
            }
        }

        /// <summary>
        /// Compares against Windows version 6.2: for example, 6.1 gives false, and 6.2 and 10.0
        /// give true.
        /// </summary>
        public static bool IsWin8()
        {
            if ((System.Environment.OSVersion.Version.Major > 6) || ((System.Environment.OSVersion.Version.Major == 6) && (System.Environment.OSVersion.Version.Minor >= 2)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the bios version from WMI.
        /// </summary>
        /// <returns></returns>
        public static String GetBIOSVersionByWMI()
        {
            String bios = "";
           
            try
            {
                // Takes SMBIOSBIOSVersion from the first Win32_Bios instance only; any WMI error
                // or null property is swallowed, and the result is then the empty string.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Bios");
                foreach (ManagementObject mo in mos.Get())
                {
                    bios = mo["SMBIOSBIOSVersion"].ToString();
                    break;
                }
            }
            catch (Exception)
            {
            }
            return bios;
        }

        /// <summary>
        /// Gets the bios version from e-gather.
        /// </summary>
        /// <returns></returns>
        public static String GetBIOSVersionByEgather()
        {
            // Reads the value already parsed by EgatherManager; unlike the WMI variants, it
            // catches nothing.
            return EgatherManager.EgatherFirmware.BIOSVersion;
        }

        public static String GetECVersionByWMI()
        {
            String ecVersion = string.Empty;

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Bios");
                foreach (ManagementObject mo in mos.Get())
                {
                    // Both embedded-controller fields must be present and non-empty; otherwise the
                    // loop ends and the empty string is returned.
                    object ecVersionMajorObj = mo["EmbeddedControllerMajorVersion"];
                    object ecVersionMinorObj = mo["EmbeddedControllerMinorVersion"];
                    if (ecVersionMajorObj != null && ecVersionMinorObj != null)
                    {
                        if (string.Empty == ecVersionMajorObj.ToString() || string.Empty == ecVersionMinorObj.ToString())
                        {
                            break;
                        }
                        // The minor part is padded to two digits: major 1 with minor 5 gives
                        // "1.05", and minor 15 gives "1.15".
                        ecVersion = string.Format("{0}.{1}", ecVersionMajorObj.ToString(), ecVersionMinorObj.ToString().PadLeft(2, '0'));
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return ecVersion;
        }

        /// <summary>
        /// Gets the bios release date from WMI.
        /// </summary>
        /// <returns></returns>
        public static String GetBIOSReleaseDateByWMI()
        {
            String biosDateString = "";

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Bios");
                foreach (ManagementObject mo in mos.Get())
                {
                    string biosDate = mo["ReleaseDate"].ToString();
                    // ReleaseDate is a CIM datetime string that begins with yyyymmdd; for example,
                    // "20190315000000.000000+000" becomes "2019-03-15". A value shorter than 8
                    // characters throws and yields the empty string.
                    biosDateString = biosDate.Substring(0, 4) + '-' + biosDate.Substring(4, 2) + '-' + biosDate.Substring(6, 2);
                    break;
                }
            }
            catch (Exception)
            {
            }
            return biosDateString;
        }

        /// <summary>
        /// Gets the OS Version Major from WMI.
        /// </summary>
        /// <returns></returns>
        public static int GetOSVersionMajor()
        {
            // Once set, the value is never read from WMI again for the life of the process.
            if (osversionmajor != -1) return osversionmajor;

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mo in mos.Get())
                {
                    // The first dot-separated part of Version is used; for example, "10.0.19045"
                    // gives 10.
                    int.TryParse(mo["Version"].ToString().Split('.')[0], out osversionmajor);
                    break;
                }
            }
            catch (Exception)
            {
            }
            return osversionmajor;
        }
        /// <summary>
        /// Gets the OS Version Minor from WMI.
        /// </summary>
        /// <returns></returns>
        public static int GetOSVersionMinor()
        {
            // Same caching rule as GetOSVersionMajor, held in its own field.
            if (osversionminor != -1) return osversionminor;

            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mo in mos.Get())
                {
                    // The second dot-separated part is used; for example, "10.0.19045" gives 0.
                    int.TryParse(mo["Version"].ToString().Split('.')[1], out osversionminor);
                    break;
                }
            }
            catch (Exception)
            {
            }
            return osversionminor;
        }

        /// <summary>
        /// Checks our first for connectivity. Does not check for connection to the internet. Only exchange or any other internal server.
        /// </summary>
        /// <returns></returns>
        public static bool IsNetworkAvailable()
        {
            // Any exception from the native call counts as no connection.
            bool isServerAvailable = false;
            try
            {
                uint dwReserved = 0;
                // returns true if a network connection is available
                isServerAvailable = InternetGetConnectedState(ref dwReserved, 0);

            }
            catch
            {
            }
            return isServerAvailable;
        }

        #region Common Utlitities
        /// <summary>
        /// Retrieves the PID of the process that hosts the service
        /// </summary>
        /// <param name="sc"></param>
        /// <returns></returns>
        public static int GetServiceProcessId(ServiceController sc)
        {
            // GetServiceProcessId uses the usual two-call pattern: a first call with no buffer
            // learns the size, then a buffer of that size is allocated and the call repeated. It
            // returns the host PID, or -1 if either step fails.
            if (sc == null) throw new ArgumentNullException("sc");

            IntPtr pIntPtr = IntPtr.Zero;
            try
            {
                uint requiredSize;

                QueryServiceStatusEx(
                    sc.ServiceHandle,
                    SC_STATUS_PROCESS_INFO,
                    IntPtr.Zero,
                    0,
                    out requiredSize);

                // Only this error code means requiredSize is valid; any other result skips
                // straight to the -1 return.
                if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    // Get a pointer of apropriate size
                    pIntPtr = Marshal.AllocHGlobal((int)requiredSize);

                    if (QueryServiceStatusEx(
                        sc.ServiceHandle,
                        SC_STATUS_PROCESS_INFO,
                        pIntPtr,
                        requiredSize,
                        out requiredSize))
                    {
                        SERVICE_STATUS_PROCESS pStatus = new SERVICE_STATUS_PROCESS();
                        // PtrToStructure fills the existing instance in place, which works because
                        // SERVICE_STATUS_PROCESS is a class with sequential layout.
                        Marshal.PtrToStructure(pIntPtr, pStatus);

                        return (int)pStatus.dwProcessId;
                    }
                }
            }
            finally
            {
                // The finally frees the unmanaged buffer on every path, including the early return
                // of the PID.
                if (pIntPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pIntPtr);
            }

            // -1 tells RestartWMIService there is nothing to kill, since it only acts on a PID
            // above 0.
            return (-1);
        }

        /// <summary>
        /// This function is only for WMI call fail case and will kill the WMI winmgmt service and restart it
        /// </summary>
        public static void RestartWMIService()
        {
            // Killing the host process stops winmgmt forcibly; the service is then started again
            // below.
            using (ServiceController sc = new ServiceController("winmgmt"))
            {
                int pid = GetServiceProcessId(sc);
                if (pid > 0)
                {
                    Process p = Process.GetProcessById(pid);
                    p.Kill();
                }
            }
            // A separate controller is used, so no status cached before the kill carries into the
            // start.
            using (ServiceController sc = new ServiceController("winmgmt"))
            {
                sc.Start();
            }
        }

        public static void EnsureWMIWorking()
        {
            try
            {
                // Probes two WMI classes. Reading a property forces each query to run, and the
                // values themselves are discarded.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject mo in mos.Get())
                {
                    object test = mo["Model"];
                }
                mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Bios");
                foreach (ManagementObject mo in mos.Get())
                {
                    string bios = mo["SMBIOSBIOSVersion"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                // Only an exception triggers the restart; a query that returns no instances passes
                // as working.
                tvsuLogger.Severe("Restart WMI service because WMI is not working well : " + ex.Message);
                RestartWMIService();
            }

        }
        #endregion

        /// <summary>
        /// Checks if a process bearing one of the Vantage package family names is present
        /// </summary>
        public static bool IsVantage3Running()
        {
            // A process counts only if its package family name matches a constant and a process
            // named CONSUMERVANTAGE_PROCESSNAME also exists. Per-process failures are swallowed,
            // so a process that cannot be opened or queried is just skipped.
            bool vantageFound = false;

            try
            {
                Process[] processes = Process.GetProcesses();
                if ((processes != null) && (processes.Length != 0))
                {
                    foreach (Process p in processes)
                    {
                        if (p != null && p.Id > 0)
                        {
                            IntPtr hProcess = IntPtr.Zero;

                            try
                            {
                                // OpenProcess returns IntPtr.Zero for processes this caller may
                                // not open, and those are skipped.
                                hProcess = OpenProcess(ProcessAccessFlags.QueryLimitedInformation, false, p.Id);
                                if (hProcess != IntPtr.Zero)
                                {
                                    UInt32 length = 0;
                                    // This size query passes a null buffer; its only use is to
                                    // fill length and to detect unpackaged processes.
                                    Int64 rc = GetPackageFamilyName(hProcess, ref length, null);
                                    string packageFamilyName = String.Empty;

                                    // continue still runs the finally below, so the handle is
                                    // closed.
                                    if (rc == APPMODEL_ERROR_NO_PACKAGE)
                                        continue;

                                    // Capacity comes from the length reported by the first call,
                                    // which includes room for the terminating null.
                                    StringBuilder sb = new StringBuilder((int)length);
                                    GetPackageFamilyName(hProcess, ref length, sb);
                                    packageFamilyName = sb != null ? sb.ToString() : "";
                                    if (String.Compare(UAP_FAMILYNAME, packageFamilyName, true) == 0 ||
                                        String.Compare(UAP_FAMILYNAME_BETA, packageFamilyName, true) == 0 ||
                                        String.Compare(UAP_VANTAGE_LE_FAMILYNAME, packageFamilyName, true) == 0) // PV3_2 project VANTAGE3-8019 - Installer not launching Vantage UWP for Vantage 3.2 on Vantage 4.0 silent install
                                    {
                                        vantageFound = true;
                                        // break leaves the process loop at the first match; the
                                        // finally closes this handle first.
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                if (hProcess != IntPtr.Zero) CloseHandle(hProcess);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // A family-name match is withdrawn if no process with the expected executable name
                // is running.
                if (vantageFound)
                {
                    Process[] procs = Process.GetProcessesByName(CONSUMERVANTAGE_PROCESSNAME);
                    if ((procs == null) || (procs.Length == 0))
                        vantageFound = false;
                }
            }
            catch { }

            return vantageFound;
        }

        #region Nested type: SERVICE_STATUS_PROCESS

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/ms685992
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class SERVICE_STATUS_PROCESS
        {
            /// <summary>
            /// Nine 32-bit fields in native order, 36 bytes in all; dwProcessId is the only field
            /// read, in GetServiceProcessId.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceType;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwCurrentState;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwControlsAccepted;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwWin32ExitCode;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceSpecificExitCode;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwCheckPoint;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwWaitHint;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwProcessId;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceFlags;
        }
        #endregion
    }

    /// <summary>
    /// Reads version strings from the registry, from file version resources and from e-gather
    /// device and firmware lists. Results go into caller-supplied StringBuilders, and each method
    /// returns whether a value was found.
    /// </summary>
    public class VersionUtilities
    {
        /// <summary>
        /// Fixed Windows handles for the predefined registry roots, passed directly to
        /// RegOpenKeyEx.
        /// </summary>
        private static readonly UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);
        private static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
        private static readonly UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005u);
        private static readonly int KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Access flag that makes a 32-bit process open the 64-bit registry view instead of the
        /// redirected one.
        /// </summary>
        private static readonly int KEY_WOW64_64KEY = 0x0100;
        /// <summary>
        /// Win32 code meaning the buffer was too small; lpcbData then holds the size needed.
        /// </summary>
        private const uint ERROR_MORE_DATA = 234;
        private static TvsuLogger logger = TvsuLogger.Instance;

        #region API

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint RegCloseKey(IntPtr hKey);

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint RegQueryValueEx(IntPtr hKey, string lpValueName, uint lpReserved, ref uint lpType, byte[] lpData, ref int lpcbData);

        /// <summary>
        /// Disable stores the previous redirection state in ptr, and that value must be handed back
        /// to Revert.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
        #endregion

        /// <summary>
        /// Matches root names exactly, including case; any other text, such as
        /// "HKey_Local_Machine", falls to the default HKEY_LOCAL_MACHINE.
        /// </summary>
        private static UIntPtr TransferKeyName(string keyName)
        {
            switch (keyName)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;
                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;
                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;
                case "HKEY_USERS":
                    return HKEY_USERS;
                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;
                default:
                    return HKEY_LOCAL_MACHINE;
            }
        }

        /// <summary>
        /// Numbers match the Windows registry type codes for string, binary, DWORD and
        /// multi-string; UNKNOWN is not a Windows type and marks a failed lookup.
        /// </summary>
        private enum RegType
        {
            STRING = 1,
            BYTEARRAY = 3,
            INT32 = 4,
            STRINGARRAY = 7,
            UNKNOWN = 1000
        }

        #region private methods
        /// <summary>
        /// Opens the key, queries only the value's type with a 256-byte buffer and closes the key
        /// in the finally. It returns UNKNOWN when the key cannot be opened, the query fails, or an
        /// exception is caught.
        /// </summary>
        private static RegType GetRegValueType(string keyName, string subKeyName, string valueName, bool wowRedirection)
        {
            byte[] valueData = new byte[256];
            uint lptype = 0;
            int lpcb = valueData.Length;

            UIntPtr ukeyname = TransferKeyName(keyName);

            IntPtr key = IntPtr.Zero;
            int samDesired = KEY_QUERY_VALUE;
            logger.Info("samDesired: KEY_QUERY_VALUE");
            // KEY_WOW64_64KEY is added only when redirection is unwanted and the OS is newer than
            // Windows 2000.
            if (!wowRedirection && !Telrevex.Util.EnvironmentUtilities.IsWindows2KorPrevious)
            {
                samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                logger.Info("samDesired: KEY_QUERY_VALUE | KEY_WOW64_64KEY");
            }
            if (RegOpenKeyEx(ukeyname, subKeyName, 0, samDesired, out key) == 0)
            {
                try
                {
                    uint queryResult = RegQueryValueEx(key, valueName, 0, ref lptype, valueData, ref lpcb);
                    // ERROR_MORE_DATA still reports the type, so values longer than 256 bytes
                    // still return their type.
                    if (queryResult == 0 || queryResult == ERROR_MORE_DATA)
                    {
                        // Enum.Parse accepts any numeric string, even outside the named members;
                        // for example, type 2 yields (RegType)2, not UNKNOWN.
                        RegType RgType = (RegType)(Enum.Parse(typeof(RegType), lptype.ToString(), true));
                        logger.Warning("Registry value type: " + lptype.ToString());
                        return RgType;
                    }
                }
                catch (Exception ex)
                {
                    logger.Severe("RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(key);
                }
            }
            return RegType.UNKNOWN;
        }

        /// <summary>
        /// GetVersionByReg takes the root name as the first backslash-separated segment and the
        /// subkey as the rest. It reads valueName and appends the UTF-16 decoded data to result,
        /// returning true on success; result is appended to, never cleared.
        /// </summary>
        public static bool GetVersionByReg(string keyName, string valueName, bool wowRedirection, StringBuilder result)
        {
            if (keyName == null || keyName.Length == 0)
            {
                return false;
            }
            string subKeyName = null;
            byte[] retarr = new byte[0];
            byte[] valueData = new byte[256];
            int lpcb = valueData.Length;
            bool returnValue = false;

            // Example: "HKEY_LOCAL_MACHINE\SOFTWARE\App" gives root "HKEY_LOCAL_MACHINE" and
            // subKeyName "SOFTWARE\App"; a bare root name leaves subKeyName null.
            string[] temp = keyName.Trim().Split(new char[] { '\\' });

            if (temp.Length > 1)
                subKeyName = keyName.Substring(temp[0].Length + 1, keyName.Length - temp[0].Length - 1);

            keyName = temp[0];
            UIntPtr ukeyname = TransferKeyName(keyName);

            IntPtr key = IntPtr.Zero;

            int samDesired = KEY_QUERY_VALUE;
            logger.Info("samDesired: KEY_QUERY_VALUE");
            if (!wowRedirection && !Telrevex.Util.EnvironmentUtilities.IsWindows2KorPrevious)
            {
                samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                logger.Info("samDesired: KEY_QUERY_VALUE | KEY_WOW64_64KEY");
            }

            // The type comes from a separate open and query; it only seeds lptype, which
            // RegQueryValueEx then overwrites with the actual type.
            uint lptype = (uint)GetRegValueType(keyName, subKeyName, valueName, wowRedirection);
            logger.Info("Registry value type: " + lptype.ToString());

            if (RegOpenKeyEx(ukeyname, subKeyName, 0, samDesired, out key) == 0)
            {
                try
                {
                    uint queryResult = RegQueryValueEx(key, valueName, 0, ref lptype, valueData, ref lpcb);
                    // On ERROR_MORE_DATA, lpcb already holds the required size, so the buffer is
                    // reallocated and the query repeated once.
                    if (queryResult == ERROR_MORE_DATA)
                    {
                        valueData = new byte[lpcb];
                        queryResult = RegQueryValueEx(key, valueName, 0, ref lptype, valueData, ref lpcb);
                    }
                    if (queryResult == 0)
                    {
                        retarr = new byte[lpcb];

                        Array.Copy(valueData, 0, retarr, 0, lpcb);

                        // Data is always decoded as UTF-16 and trailing NULs are trimmed; for
                        // example, a 4-character string stored with its terminator is 10 bytes and
                        // comes out as those 4 characters.
                        result.Append(Encoding.Unicode.GetString(retarr).Trim('\0'));
                        returnValue = true;
                    }
                    else
                    {
                        retarr = null;
                    }
                }
                catch (Exception ex)
                {
                    returnValue = false;
                    logger.Warning("RegQueryValueExA exception: " + ex.Message);
                }
                finally
                {
                    RegCloseKey(key);
                }
            }
            return returnValue;
        }

        #endregion

        #region public methods

        #region Retrieve File information
        /// <summary>
        /// Expands a leading %PROGRAMFILES%, optionally disables WOW64 file-system redirection, and
        /// appends the file version as major.minor.build.private to version. It returns false only
        /// when an exception is caught and logged.
        /// </summary>
        public static bool GetVersionByFile64(bool wowRedirection, string fileName, StringBuilder version)
        {
            logger.Info("GetVersionByFile64: " + fileName + " with wowRedirection as " + wowRedirection.ToString());
            bool returnValue = true;

            IntPtr oldptr = IntPtr.Zero;
            bool finished = false;

            try
            {
                if (fileName.StartsWith("%PROGRAMFILES%"))
                {
                    //
                    //when wowRedirection is true, we need to get info from the path C:\Program Files instead of C:\Program Files (x86)
                    //when wowRedirection is false, we need to get info from the path C:\Program Files (x86) instead of C:\Program Files
                    //
                    string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                    string programFilesx86 = System.Environment.GetEnvironmentVariable("PROGRAMW6432");

                    // When wowRedirection is true, the SpecialFolder.ProgramFiles path is used;
                    // when false, the PROGRAMW6432 environment variable's value is used.
                    string tempProgramFiles = wowRedirection ? programFiles : programFilesx86;
                    fileName = fileName.Replace("%PROGRAMFILES%", tempProgramFiles);
                }

                if (!wowRedirection)
                {
                    // Redirection is switched off only for this call; finished records that it
                    // must be reverted.
                    Wow64DisableWow64FsRedirection(ref oldptr);
                    finished = true;
                }

                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName);
                // Each part is taken from the file's version resource; for example, parts 10, 0,
                // 19041 and 1 give "10.0.19041.1".
                string ver = fileVersion.FileMajorPart.ToString() +
                    "." + fileVersion.FileMinorPart.ToString() +
                    "." + fileVersion.FileBuildPart.ToString() +
                    "." + fileVersion.FilePrivatePart.ToString();
                version.Append(ver);

                if (finished)
                {
                    // Reverting here and clearing finished stops the finally from reverting a
                    // second time; if an exception skips this, the finally restores the state
                    // instead.
                    Wow64RevertWow64FsRedirection(oldptr);
                    finished = false;
                }

            }
            catch (Exception ex)
            {
                logger.Severe("GetVersionByFile64 failed ", ex);
                returnValue = false;
            }
            finally
            {
                if (finished) Wow64RevertWow64FsRedirection(oldptr);
            }
            return returnValue;
        }

        /// <summary>
        /// Expands %PROGRAMFILES% from the PROGRAMFILES environment variable and reads the version
        /// directly. If that fails, it falls back to the two-pass GetVersionByFile64 overload with
        /// the already expanded name.
        /// </summary>
        public static bool GetVersionByFile32(string fileName, StringBuilder version)
        {
            logger.Info("GetVersionByFile32: " + fileName);

            bool returnValue = false;

            if (fileName.StartsWith("%PROGRAMFILES%"))
            {
                fileName = fileName.Replace("%PROGRAMFILES%", System.Environment.GetEnvironmentVariable("PROGRAMFILES"));
            }
            try
            {
                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName);
                string ver = fileVersion.FileMajorPart.ToString() +
                    "." + fileVersion.FileMinorPart.ToString() +
                    "." + fileVersion.FileBuildPart.ToString() +
                    "." + fileVersion.FilePrivatePart.ToString();
                version.Append(ver);
                returnValue = true;
            }
            catch (Exception ex)
            {
                logger.Severe("GetVersionByFile32 failed ", ex);
            }

            if (!returnValue &&
                GetVersionByFile64(fileName, version))
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Chooses the reader by OS bitness, not process bitness; the 64-bit path in turn checks
        /// whether this process is 64-bit.
        /// </summary>
        public static bool GetVersionByFile(string fileName, StringBuilder version)
        {
            bool returnValue;
            if (System.Environment.Is64BitOperatingSystem)
            {
                returnValue = GetVersionByFile64(fileName, version);
            }
            else
            {
                returnValue = GetVersionByFile32(fileName, version);
            }
            return returnValue;
        }

        /// <summary>
        /// Tries two readings and returns whether either one appended a version. For a file under
        /// the System32 folder in a 64-bit process, the original path is tried first, then the same
        /// relative path under SYSWOW64. Otherwise it tries with redirection disabled first, then
        /// enabled.
        /// </summary>
        public static bool GetVersionByFile64(string fileName, StringBuilder version)
        {
            bool returnValue = false;

            //Get current OS 32bit or 64bit
            string sys32folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\";
            // Example: with sys32folder "C:\Windows\System32\", the file
            // "C:\Windows\System32\drivers\x.sys" gives "C:\WINDOWS\SYSWOW64\drivers\x.sys" for
            // the second attempt; the folder part is uppercased by ToUpper.
            if (System.Environment.Is64BitProcess && fileName.ToUpper().StartsWith(sys32folder.ToUpper()))
            {
                string sys64folder = Path.Combine(
                    sys32folder.ToUpper().Replace(@"\SYSTEM32", @"\SYSWOW64"),
                    fileName.Substring(sys32folder.Length)
                    );
                returnValue = GetVersionByFile64(true, fileName, version);
                if (!returnValue)
                {
                    returnValue = GetVersionByFile64(true, sys64folder, version);
                }
            }
            else
            {
                returnValue = GetVersionByFile64(false, fileName, version);
                if (!returnValue)
                {
                    returnValue = GetVersionByFile64(true, fileName, version);
                }
            }
            return returnValue;
        }
        #endregion

        #region Retrieve Device information
        /// <summary>
        /// Searches the e-gather PnP ID list for entries matching pnpID and reads driver version
        /// and date from the first device list entry with that ID. It returns true only if version
        /// holds text at the end.
        /// </summary>
        public static bool GetVersionAndDateByPnPID(string pnpID, StringBuilder version, StringBuilder date, ref bool isInboxDriver)
        {
            if (pnpID == null || pnpID == string.Empty)
            {
                return false;
            }
            bool isRegExpression = false;
            System.Text.RegularExpressions.Regex regExp = null;
            // A comma-separated pnpID becomes a set of lookaheads requiring every part to appear
            // somewhere, in any order; for example, "ven_8086,dev_1234" matches
            // "pci\ven_8086&dev_1234&subsys_0". Empty parts are skipped.
            if (pnpID.Contains(","))//regular experssion
            {
                isRegExpression = true;
                string pattern = string.Empty;
                string[] tempIDs = pnpID.Split(new char[] { ',' });
                foreach (string id in tempIDs)
                {
                    if (id != string.Empty)
                    {
                        pattern = pattern + @"(?=.*?" + System.Text.RegularExpressions.Regex.Escape(id.ToLower()) + ")";
                    }
                }
                regExp = new System.Text.RegularExpressions.Regex(pattern);
            }


            CultureInfo culture = new CultureInfo("en-US", false);
            string[] pnpIDs = EgatherManager.Egather.PnPIDs;
            string bPnpID = pnpID.ToLower(culture).Trim();

            // Scanning stops at the first match that yields a non-empty version. A match with an
            // empty version keeps scanning, and a later match overwrites version and date.
            for (int i = 0; i < pnpIDs.Length; i++)
            {
                if (isRegExpression)
                {
                    if (regExp.IsMatch(pnpIDs[i].ToLower(culture).Trim()))
                    {
                        if (GetVersionAndDateByFullPnPID(pnpIDs[i], EgatherManager.Egather.DeviceInformationList, version, date, ref isInboxDriver))
                        {
                            if (version.Length > 0)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Without commas, a plain case-insensitive substring test is used; for
                    // example, "dev_1234" matches any ID containing it.
                    if (pnpIDs[i].ToLower(culture).Trim().Contains(bPnpID))
                    {
                        if (GetVersionAndDateByFullPnPID(pnpIDs[i], EgatherManager.Egather.DeviceInformationList, version, date, ref isInboxDriver))
                        {
                            if (version.Length > 0)
                            {
                                break;
                            }
                        }
                    }
                }

            }
            if (version.Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the first device whose hardware-ID list contains pnpID, sets isInboxDriver from
        /// its provider name, and replaces version and date with its values. It returns true on any
        /// match, even if the version is empty.
        /// </summary>
        public static bool GetVersionAndDateByFullPnPID(string pnpID, EgatherParser.DeviceInformation[] deviceInformationList, StringBuilder version, StringBuilder date, ref bool isInboxDriver)
        {
            bool returnValue = false;

            if (string.IsNullOrWhiteSpace(pnpID))
            {
                return false;
            }

            if (deviceInformationList == null || deviceInformationList.Length == 0)
            {
                return false;
            }

            foreach (EgatherParser.DeviceInformation device in deviceInformationList)
            {

                if (device.IsHardwareIdInList(pnpID))
                {
                    // Only a provider named Microsoft, in any case, counts as an inbox driver;
                    // isInboxDriver is left untouched when nothing matches.
                    if (device.ProviderName.ToUpper(CultureInfo.InvariantCulture) == "MICROSOFT")
                    {
                        isInboxDriver = true;
                    }
                    else
                    {
                        isInboxDriver = false;
                    }

                    // "unknown" in any case is replaced by the empty string on the shared device
                    // object itself, so later lookups see the empty value too.
                    if (string.Compare(device.DriverDate, "unknown", true) == 0)
                    {
                        device.DriverDate = string.Empty;
                    }

                    if (
                        string.Compare(device.DriverVersion, "unknown", true) == 0)
                    {
                        device.DriverVersion = string.Empty;
                    }

                    // Clearing before appending makes these builders hold only this device's
                    // values, unlike the appending file and registry readers.
                    date.Remove(0, date.Length);
                    date.Append(device.DriverDate);

                    version.Remove(0, version.Length);
                    version.Append(device.DriverVersion);

                    returnValue = true;

                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Takes the first firmware entry listing hardwareId, turns "unknown" into the empty string
        /// on that entry, and replaces version with its firmware version.
        /// </summary>
        public static bool GetFirmwareVersionByHardwareIDs(string hardwareId, StringBuilder version)
        {
            if (string.IsNullOrWhiteSpace(hardwareId))
            {
                return false;
            }
            EgatherParser.FirmwareInformation[] firmwareInformationList = EgatherManager.Egather.FirmwareInformationList;
            if (firmwareInformationList == null || firmwareInformationList.Length == 0)
            {
                return false;
            }

            foreach (EgatherParser.FirmwareInformation device in firmwareInformationList)
            {
                if (device.IsHardwareIdInList(hardwareId))
                {
                    if (string.Compare(device.FirmwareVersion, "unknown", true) == 0)
                    {
                        device.FirmwareVersion = string.Empty;
                    }
                    version.Remove(0, version.Length);
                    version.Append(device.FirmwareVersion);

                    break;
                }
            }
            // Success depends only on version's length after the loop, so a match with an empty
            // firmware version returns false.
            if (version.Length > 0)
            {
                return true;
            }

            return false;
        }
        #endregion

        #endregion

        /// <summary>
        /// Runs a registry lookup with a root-only key name, so the subkey is null; the result and
        /// return value are discarded.
        /// </summary>
        public static void Main()
        {
            StringBuilder version = new StringBuilder(256);
            VersionUtilities.GetVersionByReg("HKey_Local_Machine", "DispalyVersion", false, version);
        }
    }
    #region usb
    /// <summary>
    /// Marked Serializable so instances can pass through .NET serialization; every property is a
    /// public auto-property.
    /// </summary>
    [Serializable]
    public class DockMachineType
    {
        public string device_name { get; set; }
        public string dock_identifier { get; set; }
        public string audio_identifier { get; set; }
        public string machine_type { get; set; }
        public int query_way { get; set; }
    }

    /// <summary>
    /// DeviceID and PnpDeviceID are set only through the constructor, so an instance does not
    /// change after creation.
    /// </summary>
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
    }
    #endregion
}
