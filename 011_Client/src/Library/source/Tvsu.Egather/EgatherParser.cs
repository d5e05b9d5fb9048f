/*
 * Describes the machine by combining lookups in an egather XML report with live queries to WMI,
 * SMBIOS and the Windows GetProductInfo API. It covers devices, firmware, drivers, installed
 * product codes, disks, the CPU and the OS. Every report lookup goes through GetStrs or GetStr,
 * which build a SECTION/TABLE/ROW/element XPath against the one XPathDocument loaded in the
 * constructor. Table-shaped properties read several columns as separate arrays and zip them by
 * position into DeviceInformation, FirmwareInformation or DriverInformation objects. The device
 * and firmware lists are cached after their first successful build. Most getters catch and log
 * failures and return null, empty or a default value instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml.XPath;
using Evritra.VantageService.Utilities.DeviceInformation;
using Tvsu.Egather.Exceptions;
using Tvsu.Util;
using Tvsu.Util.Log;
using Telrevex.Util.Log;

namespace Tvsu.Egather
{
    /**
     * Uses XPath query to find values within egather XML output.
     * Stores information of each device and firmware  (DeviceInformation, FirmwareInformation classes respectively)
     * 
     * usage : new EgatherParser(egatherFileOutput)
     */
    public class EgatherParser
    {
        /// <summary>
        /// These are the only type names validateArguments accepts, compared case-sensitively. The
        /// chosen one becomes the element name in the XPath query, and the public helpers here pass
        /// only STR.
        /// </summary>
        private const string ASC = "ASC";
        private const string HEX = "HEX";
        private const string DEC = "DEC";
        private const string STR = "STR";

        /// <summary>
        /// The parsed report, loaded once by the constructor. All XPath navigators are created from
        /// this same document.
        /// </summary>
        private XPathDocument query;
        /// <summary>
        /// Cache for DeviceInformationList. It stays null until a build succeeds, so a failed
        /// hardware ID lookup is retried on the next read.
        /// </summary>
        private DeviceInformation[] deviceInformationList;
        /// <summary>
        /// Cache for FirmwareInformationList, with the same null-until-success rule as the device
        /// cache.
        /// </summary>
        private FirmwareInformation[] firmwareInformationList;

        /// <summary>
        /// Loading is limited to the System32 directory. The API writes its result into ProductType
        /// through the ref argument, and GetOSVersion uses the return value to decide whether that
        /// result is usable.
        /// </summary>
        [DefaultDllImportSearchPathsAttribute(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", EntryPoint = "GetProductInfo", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetProductInfo(
            int osmaj, int osmin, int spmaj, int spmin, ref UInt32 ProductType);

        /// <summary>
        /// Instance logger that receives the message of every exception the getters swallow.
        /// </summary>
        TvsuLogger tvsuLogger = TvsuLogger.Instance;

        /// <summary>
        /// One row of the report's firmware table: the comma-split hardware IDs and the firmware
        /// version text taken from the same row position.
        /// </summary>
        public class FirmwareInformation
        {
            private string[] hardwareIds;
            private string firmwareVersion;

            /**
             * compares the hardware id in each of the firmware to the list of hardwareIds, @param[in] firmware hadware if
             * @return bool, true if hw id is found, false if not found
             */
            public bool IsHardwareIdInList(string hwId)
            {
                // A missing or empty ID list can match nothing, so it returns false before hwId is
                // even examined.
                if (hardwareIds == null || hardwareIds.Length == 0)
                {
                    return false;
                }

                // If hwId is null or empty, return false
                if (string.IsNullOrWhiteSpace(hwId))
                {
                    return false;
                }

                foreach (var hw in hardwareIds)
                {
                    // The comparison ignores case under the invariant culture, so "acpi\x" matches
                    // "ACPI\x". No trimming is done, so IDs must match character for character
                    // apart from case.
                    if (hw.Equals(hwId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }

            public string[] HardwareIds
            {
                get
                {
                    return hardwareIds;
                }
                set
                {
                    hardwareIds = value;
                }
            }

            public string FirmwareVersion
            {
                get
                {
                    return firmwareVersion;
                }
                set
                {
                    firmwareVersion = value;
                }
            }

        }

        /// <summary>
        /// One row of the report's device manager table: comma-split hardware IDs plus provider,
        /// driver date and driver version from the same row position.
        /// </summary>
        public class DeviceInformation
        {
            private string[] hardwareIds;
            private string providerName;
            private string driverDate;
            private string driverVersion;

            /// <summary>
            /// Uses the same rules as FirmwareInformation.IsHardwareIdInList: false on an empty
            /// list or a blank hwId, otherwise an exact case-insensitive match against each stored
            /// ID.
            /// </summary>
            public bool IsHardwareIdInList(string hwId)
            {
                if (hardwareIds == null || hardwareIds.Length == 0)
                {
                    return false;
                }

                // If hwId is null or empty, return false
                if (string.IsNullOrWhiteSpace(hwId))
                {
                    return false;
                }

                foreach (var hw in hardwareIds)
                {
                    if (hw.Equals(hwId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }

            public string[] HardwareIds
            {
                get
                {
                    return hardwareIds;
                }
                set
                {
                    hardwareIds = value;
                }
            }

            public string ProviderName
            {
                get
                {
                    return providerName;
                }
                set
                {
                    providerName = value;
                }
            }

            public string DriverDate
            {
                get
                {
                    return driverDate;
                }
                set
                {
                    driverDate = value;
                }
            }

            public string DriverVersion
            {
                get
                {
                    return driverVersion;
                }
                set
                {
                    driverVersion = value;
                }
            }

        }

        /// <summary>
        /// Holds one row of the report's Device Drivers table, filled by DriverInfo. Unlike the
        /// other row types, it has no matching helper.
        /// </summary>
        public class DriverInformation
        {
            private string serviceName;
            private string serviceVersion;
            private string serviceDate;
            private string driverPath;

            /// <summary>
            /// Produces multi-line text with one labelled field per line. A null field appends
            /// nothing after its label.
            /// </summary>
            public override string ToString()
            {
                StringBuilder ret = new StringBuilder();
                ret.Append("{ ---------------------------------Driver Info: \n");
                ret.Append("  Service Name:\t\t").Append(serviceName).Append("\n");
                ret.Append("  Service Version:\t").Append(serviceVersion).Append("\n");
                ret.Append("  Service Date:\t\t").Append(serviceDate).Append("\n");
                ret.Append("  Drive path:\t\t").Append(driverPath).Append("\n");
                ret.Append("} ");
                return ret.ToString();
            }

            public string DriverPath
            {
                get { return driverPath; }
                set { driverPath = value; }
            }

            public string ServiceDate
            {
                get { return serviceDate; }
                set { serviceDate = value; }
            }

            public string ServiceName
            {
                get { return serviceName; }
                set { serviceName = value; }
            }

            public string ServiceVersion
            {
                get { return serviceVersion; }
                set { serviceVersion = value; }
            }

        }

        /// <summary>
        /// The report is parsed eagerly. XPathDocument treats the string as a file path or URI, so
        /// a missing or malformed file throws here and not on later property reads.
        /// </summary>
        public EgatherParser(string egatherFileOutput)
        {
            query = new XPathDocument(egatherFileOutput);
        }

        public DeviceInformation[] DeviceInformationList
        {
            get
            {
                // Later reads reuse the cached array, so the report is queried for devices only
                // once after a successful build.
                if (deviceInformationList != null)
                {
                    return deviceInformationList;
                }

                // These are four separate column reads from the same table. Entry i of each array
                // is taken to describe row i, and the number of hardware ID entries fixes the
                // device count.
                string[] deviceHardwareIdsList = DeviceHardwareIdsList;
                string[] deviceProviderNameList = DeviceProviderNameList;
                string[] deviceDriverDateList = DeviceDriverDateList;
                string[] deviceDriverVersionList = DeviceDriverVersionList;
                // A null here means the hardware ID query failed. Nothing is cached, and the
                // caller gets null instead of an empty array.
                if (deviceHardwareIdsList == null)
                {
                    return null;
                }
                deviceInformationList = new DeviceInformation[deviceHardwareIdsList.Length];
                for (int index = 0; index < deviceInformationList.Length; index++)
                {
                    deviceInformationList[index] = new DeviceInformation();

                    if (deviceHardwareIdsList != null && deviceHardwareIdsList[index] != null)
                    {
                        List<string> hardIdList = new List<string>();
                        // A hardware ID cell holds a comma-separated list; for example, "A,B"
                        // becomes the two IDs "A" and "B".
                        string[] hardIds = deviceHardwareIdsList[index].Split(',');
                        foreach (var hardId in hardIds)
                        {
                            hardIdList.Add(hardId);
                        }
                        deviceInformationList[index].HardwareIds = hardIdList.ToArray();
                    }
                    else
                    {
                        // A missing cell becomes an empty value rather than null, so callers can
                        // read every property without null checks.
                        deviceInformationList[index].HardwareIds = new string[] { };
                    }
                    if (deviceProviderNameList != null && deviceProviderNameList[index] != null)
                    {
                        deviceInformationList[index].ProviderName = deviceProviderNameList[index];
                    }
                    else
                    {
                        deviceInformationList[index].ProviderName = string.Empty;
                    }
                    if (deviceDriverDateList != null && deviceDriverDateList[index] != null)
                    {
                        deviceInformationList[index].DriverDate = deviceDriverDateList[index];
                    }
                    else
                    {
                        deviceInformationList[index].DriverDate = string.Empty;
                    }
                    if (deviceDriverVersionList != null && deviceDriverVersionList[index] != null)
                    {
                        deviceInformationList[index].DriverVersion = deviceDriverVersionList[index];
                    }
                    else
                    {
                        deviceInformationList[index].DriverVersion = string.Empty;
                    }
                }
                return deviceInformationList;
            }
        }

        public string SystemVendor
        {
            get
            {
                string systemVendor = string.Empty;
                try
                {
                    // The vendor comes from SMBIOS through the Device helper, not from the report.
                    // Any failure is logged and an empty string is returned.
                    systemVendor = Device.Smbios.Manufacturer;
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());

                }
                return systemVendor;
            }
        }

        public string MTM
        {
            get
            {
                string systemMTM = string.Empty;
                try
                {
                    // The MTM also comes from SMBIOS, with the same log-and-return-empty handling.
                    systemMTM = Device.Smbios.Mtm;
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }
                return systemMTM;
            }
        }

        public string OS
        {
            get
            {
                // WIN10 is returned whenever GetOSVersion throws, for example when WMI gives no
                // OSType or a short version string.
                string osVersion = "WIN10";
                try
                {
                    osVersion = GetOSVersion();
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }
                return osVersion;
            }
        }

        public string EmbededControllerVersion
        {
            get
            {
                // This getter has no try/catch, so any exception from Tools.GetECVersionByWMI
                // reaches the caller.
                return Tools.GetECVersionByWMI();
            }
        }

        private string[] FirmwareHardwareIdsList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the HardwareIDs column of every firmware row. Each cell is comma-split
                    // later in FirmwareInformationList.
                    ret = GetStrs("Firmware Information", "Firmware Information", "HardwareIDs");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        public string BIOSVersion
        {
            get
            {
                string sysBIOSVersion = null;
                try
                {
                    // Looks up one cell in the row whose ID is "System Bios". The result is null
                    // when that row or column is absent, or when the lookup throws and the error
                    // is logged.
                    sysBIOSVersion = GetStr("Firmware Information", "Firmware Information", "System Bios", "Version");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return sysBIOSVersion;
            }
        }

        /// <summary>
        /// Builds a short OS tag from the WMI Win32_OperatingSystem data, refines it for NT 6.x
        /// through GetProductInfo, and on the NT path appends ".SP" plus the service pack major
        /// number. For example, version 6.1.7601 with a GetProductInfo code of 0x30 and service
        /// pack 1 with a non-empty CSDVersion gives "WIN7-PRO.SP1".
        /// </summary>
        public string GetOSVersion()
        {
            // This is the result when the platform id is neither 17 nor 18.
            var osName = "WIN10";


            string szVersion, osServicePack;
            szVersion = osServicePack = string.Empty;

            uint pdwReturnedProductType = 0;
            int dwOSMajorVersion = 0;
            int dwOSMinorVersion = 0;
            int dwBuildNumber = 0;
            int dwSuiteMask, dwSpMinor, dwPlatformId, productType;
            int dwSpMajorUP = dwSpMinor = dwSuiteMask = dwPlatformId = productType = 0;

            var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            // If WMI returns several objects, each pass overwrites the same locals, so the last
            // object's values win.
            foreach (var os in searcher.Get())
            {
                string szFullVersion = os.Properties["Version"]?.Value?.ToString() ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(szFullVersion))
                {
                    // The version is dotted. For example, "10.0.22631" gives major 10, minor 0 and
                    // build 22631. A value with fewer than three parts makes the index throw, and
                    // the OS property turns that into WIN10.
                    _ = int.TryParse(szFullVersion.Split('.')[0], out dwOSMajorVersion);
                    _ = int.TryParse(szFullVersion.Split('.')[1], out dwOSMinorVersion);
                    _ = int.TryParse(szFullVersion.Split('.')[2], out dwBuildNumber);
                }

                szVersion = os.Properties["CSDVersion"]?.Value?.ToString() ?? string.Empty;

                // A missing property parses as 0. Non-numeric text makes int.Parse throw out of
                // the method.
                productType = int.Parse(os.Properties["ProductType"]?.Value?.ToString() ?? "0");
                dwSuiteMask = int.Parse(os.Properties["SuiteMask"]?.Value?.ToString() ?? "0");
                dwSpMajorUP = int.Parse(os.Properties["ServicePackMajorVersion"]?.Value?.ToString() ?? "0");
                dwSpMinor = int.Parse(os.Properties["ServicePackMinorVersion"]?.Value?.ToString() ?? "0");

                var osTypeObject = os.Properties["OSType"]?.Value;
                if (osTypeObject == null)
                {
                    throw new Exception("osTypeObject is null");
                }

                // OSType must be present; a null value was rejected just above. This parsed number
                // selects the 9x or NT branch below.
                dwPlatformId = int.Parse(osTypeObject.ToString() ?? "18"); //18 indicates NT platform
                // A suffix is built only when CSDVersion is non-blank and the major pack number is
                // nonzero. For example, major 2 gives ".SP2".
                if (!string.IsNullOrWhiteSpace(szVersion) && dwSpMajorUP != 0)
                {
                    osServicePack = ".SP";
                    osServicePack += dwSpMajorUP.ToString();
                }
            }

            // If neither the 4.10 nor the 4.90 check matches, the tag stays WIN10. This branch
            // never appends the service pack suffix.
            if (dwPlatformId == 17) //Windows 9x
            {
                if (dwOSMajorVersion == 4 && dwOSMinorVersion == 10)
                {
                    osName = "98";

                    if (!string.IsNullOrWhiteSpace(szVersion) && szVersion.Length >= 2)
                    {

                        // Only the second character of CSDVersion is inspected; "A" or "B" there
                        // turns "98" into "98SE".
                        if (szVersion[1] == 'A' || szVersion[1] == 'B')
                        {
                            osName += "SE";
                        }
                    }
                }

                if (dwOSMajorVersion == 4 && dwOSMinorVersion == 90)
                {
                    osName = "ME";
                }

            }
            else if (dwPlatformId == 18) //Windows NT
            {
                // "NT" is the fallback tag and survives only when no later version check matches,
                // for example version 6.4.
                osName = "NT";

                if (dwOSMajorVersion == 5 && dwOSMinorVersion == 0)
                {
                    osName = "W2K";
                    if (productType == 1)
                    {
                        osName += "-PRO";
                    }
                    else
                    {
                        // One suite mask bit picks between the two server suffixes when
                        // ProductType is not 1.
                        if ((dwSuiteMask & (1 << 1)) != 0)
                            osName += "-ADVSRV";
                        else
                            osName += "-SRV";
                    }
                }

                if (dwOSMajorVersion == 5 && dwOSMinorVersion == 1)
                {
                    osName = "WXP";
                    // A different suite mask bit picks HOME over PRO for 5.1.
                    if ((dwSuiteMask & (1 << 9)) != 0)
                        osName += "-HOME";
                    else
                        osName += "-PRO";
                }

                if (dwOSMajorVersion == 5 && dwOSMinorVersion == 2)
                {
                    //ignore 64-bit for XP           
                    osName = "W2K3-STD";
                }

                //Xp 64 bit ignored

                if (dwOSMajorVersion == 6)
                {
                    // Each NT 6.x minor version calls GetProductInfo and maps the returned code
                    // through a switch. A failed call, an exception or an unlisted code falls back
                    // to one fixed tag for that minor version.
                    if (dwOSMinorVersion == 0)
                    {
                        try
                        {
                            int getProductInfoRetFlag = GetProductInfo(dwOSMajorVersion, dwOSMinorVersion, dwSpMajorUP,
                                dwSpMinor, ref pdwReturnedProductType);
                            // For 6.0 and 6.1, only a return of exactly 1 counts as success.
                            if (getProductInfoRetFlag == 1)
                            {
                                switch (pdwReturnedProductType)
                                {
                                    case 0x00000001:
                                        osName = "VS-HOMEULT";
                                        break;

                                    case 0x00000002:
                                    case 0x00000005:
                                        osName = "VS-HOMEBASIC";
                                        break;

                                    case 0x00000003:
                                        osName = "VS-HOMEPREM";
                                        break;

                                    case 0x00000006:
                                    case 0x00000010:
                                        osName = "VS-BUS";
                                        break;

                                    case 0x00000004:
                                        osName = "VS-ENT";
                                        break;

                                    case 0x0000000B:
                                        osName = "VS-STARTER";
                                        break;

                                    case 0x00000007:
                                    case 0x00000008:
                                    case 0x00000009:
                                    case 0x0000000A:
                                    case 0x0000000C:
                                    case 0x0000000D:
                                    case 0x0000000E:
                                    case 0x0000000F:
                                    case 0x00000011:
                                    case 0x00000012:
                                    case 0x00000013:
                                    case 0x00000014:
                                    case 0x00000015:
                                    case 0x00000016:
                                    case 0x00000017:
                                    case 0x00000018:
                                    case 0x00000019:
                                        osName = "WINSRV2K8";
                                        break;

                                    // Unlisted codes get the same tag as a failed call.
                                    default:
                                        osName = "VS-BUS";
                                        break;
                                }
                            }
                            else
                            {
                                osName = "VS-BUS";
                            }
                        }
                        catch (Exception)
                        {
                            osName = "VS-BUS";
                        }
                    }

                    if (dwOSMinorVersion == 1)
                    {
                        try
                        {
                            int getProductInfoRetFlag = GetProductInfo(dwOSMajorVersion, dwOSMinorVersion, dwSpMajorUP,
                                dwSpMinor, ref pdwReturnedProductType);
                            if (getProductInfoRetFlag == 1)
                            {
                                switch (pdwReturnedProductType)
                                {
                                    case 0x00000001:
                                    case 0x0000001C:
                                        osName = "WIN7-ULT";
                                        break;
                                    case 0x00000006:
                                    case 0x00000010:
                                        osName = "WIN7-BUS";
                                        break;
                                    case 0x00000004:
                                    case 0x0000001B:
                                        osName = "WIN7-ENT";
                                        break;
                                    case 0x00000002:
                                    case 0x00000005:
                                        osName = "WIN7-HOMEBASIC";
                                        break;
                                    case 0x00000003:
                                    case 0x0000001A:
                                        osName = "WIN7-HOMEPREM";
                                        break;
                                    case 0x0000000B:
                                        osName = "WIN7-STARTER";
                                        break;
                                    case 0x00000030:
                                    case 0x00000031:
                                        osName = "WIN7-PRO";
                                        break;
                                    case 0x00000007:
                                    case 0x00000008:
                                    case 0x00000009:
                                    case 0x0000000A:
                                    case 0x0000000C:
                                    case 0x0000000D:
                                    case 0x0000000E:
                                    case 0x0000000F:
                                    case 0x00000011:
                                    case 0x00000012:
                                    case 0x00000013:
                                    case 0x00000014:
                                    case 0x00000015:
                                    case 0x00000016:
                                    case 0x00000017:
                                    case 0x00000018:
                                    case 0x00000019:
                                    case 0x0000001D:
                                    case 0x0000001E:
                                    case 0x0000001F:
                                    case 0x00000020:
                                    case 0x00000021:
                                    case 0x00000022:
                                    case 0x00000023:
                                    case 0x00000024:
                                    case 0x00000025:
                                    case 0x00000026:
                                    case 0x00000027:
                                    case 0x00000028:
                                    case 0x00000029:
                                    case 0x0000002A:
                                    case 0x0000002B:
                                    case 0x0000002C:
                                    case 0x0000002D:
                                    case 0x0000002E:
                                        osName = "WINSRV2K8-R2";
                                        break;
                                    default:
                                        // Unlisted codes for 6.1 default to WIN7-PRO, the same tag
                                        // used for a failed call or an exception.
                                        osName = "WIN7-PRO";
                                        break;
                                }
                            }
                            else
                            {
                                osName = "WIN7-PRO";
                            }
                        }
                        catch (Exception)
                        {
                            osName = "WIN7-PRO";
                        }
                    }

                    //Win 8
                    if (dwOSMinorVersion == 2)
                    {
                        try
                        {
                            int getProductInfoRetFlag = GetProductInfo(dwOSMajorVersion, dwOSMinorVersion, dwSpMajorUP,
                                dwSpMinor, ref pdwReturnedProductType);
                            // For 6.2 and 6.3, any nonzero return counts as success.
                            if (getProductInfoRetFlag != 0)
                            {
                                switch (pdwReturnedProductType)
                                {
                                    case 4:
                                    case 27:
                                    case 70: //not found in win32 defined
                                        osName = "WIN8-ENT";
                                        break;
                                    case 48:
                                    case 49:
                                    case 69: //ProductProfessionalWmc
                                    case 103: //ProductProfessionalWmcN
                                        osName = "WIN8-PRO";
                                        break;
                                    default:
                                        // Every 6.2 code not listed above gets the bare WIN8 tag.
                                        osName = "WIN8";
                                        break;
                                }
                            }
                            else
                            {
                                osName = "WIN8";
                            }
                        }
                        catch (Exception)
                        {
                            osName = "WIN8";
                        }
                    }
                    if (dwOSMinorVersion == 3)
                    {
                        try
                        {
                            int getProductInfoRetFlag = GetProductInfo(dwOSMajorVersion, dwOSMinorVersion, dwSpMajorUP,
                                dwSpMinor, ref pdwReturnedProductType);
                            if (getProductInfoRetFlag != 0)
                            {
                                switch (pdwReturnedProductType)
                                {
                                    case 4:
                                    case 27:
                                    case 70://not found in win32
                                        osName = "WIN81-ENT";
                                        break;
                                    case 48:
                                    case 49:
                                    case 69://ProductProfessionalWmc not defined in win32
                                    case 103://ProductProfessionalWmcN
                                        osName = "WIN81-PRO";
                                        break;
                                    default:
                                        // Every 6.3 code not listed above gets the bare WIN81 tag.
                                        osName = "WIN81";
                                        break;
                                }
                            }
                            else
                            {
                                osName = "WIN81";
                            }
                        }
                        catch (Exception)
                        {
                            osName = "WIN81";
                        }
                    }
                }

                if (dwOSMajorVersion == 10)
                {
                    // Build 22000 or higher gives WIN11, and anything lower gives WIN10. For
                    // example, build 19045 gives WIN10. This replaces "NT", but any service pack
                    // suffix is still appended below.
                    osName = dwBuildNumber >= 22000 ? "WIN11" : "WIN10";
                }

                //adding service pack string at end for all Windows NT operating systems
                if (!string.IsNullOrWhiteSpace(osServicePack))
                {
                    // The suffix is added to whichever NT tag was chosen, including W2K, WXP and
                    // Windows 10/11 tags.
                    osName += osServicePack;
                }
            }

            return osName;


        }

        public string[] AddRemoveProgramsProductCodes
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads one product code per Add/Remove Programs row, or null when the lookup
                    // fails.
                    ret = GetStrs("Installed Software", "Software shown by Add/Remove Programs", "Product Code");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }


        public string[] DriverTimeStamps
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads one timestamp per Device Drivers row. DriverInfo pairs these with the
                    // service names by position.
                    ret = GetStrs("DEVICE DRIVERS AND SERVICES", "Device Drivers", "Timestamp");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }
        /// <summary>
        /// Use DEVICE MANAGER SETTINGS instead of DEVICES
        /// </summary>
        private string[] DeviceHardwareIdsList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // The device list is read from the Device Manager Hardware IDs table, matching
                    // the summary above.
                    ret = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "HardwareID");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        private string[] DeviceProviderNameList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the provider column of the same table; DeviceInformationList pairs it
                    // with the hardware IDs by index.
                    ret = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "ProviderName");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        private string[] DeviceDriverDateList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the driver date column, paired by index in the same way.
                    ret = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "DriverDate");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        private string[] DeviceDriverVersionList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the driver version column, paired by index in the same way.
                    ret = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "DriverVersion");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }
        private string[] DriverServiceNames
        {
            get
            {
                string[] ret = null;
                try
                {
                    // The service name column decides how many DriverInformation entries
                    // DriverInfo builds.
                    ret = GetStrs("DEVICE DRIVERS AND SERVICES", "Device Drivers", "Service");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        private string[] DriverServiceVersions
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the version column of the Device Drivers table, paired by index with
                    // the service names.
                    ret = GetStrs("DEVICE DRIVERS AND SERVICES", "Device Drivers", "Version");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        private string[] DriverPaths
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the path column of the Device Drivers table, paired by index with the
                    // service names.
                    ret = GetStrs("DEVICE DRIVERS AND SERVICES", "Device Drivers", "Path");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

        /// <summary>
        /// Built fresh on every read, unlike the device and firmware lists. It returns an empty
        /// array rather than null when the service name column cannot be read.
        /// </summary>
        public DriverInformation[] DriverInfo
        {
            get
            {
                // These are four positional columns of the Device Drivers table. Entry i of each
                // belongs to driver i, and the service name count sets the length.
                string[] serviceNames = DriverServiceNames;
                string[] serviceVersions = DriverServiceVersions;
                string[] driverPaths = DriverPaths;
                string[] serviceDates = DriverTimeStamps;
                if (serviceNames == null)
                {
                    return new DriverInformation[0];
                }
                DriverInformation[] driverInformationList = new DriverInformation[serviceNames.Length];
                for (int index = 0; index < driverInformationList.Length; index++)
                {
                    driverInformationList[index] = new DriverInformation();
                    // Missing cells in any column become empty strings, so every returned entry
                    // has non-null fields.
                    if (serviceNames != null && serviceNames[index] != null)
                    {
                        driverInformationList[index].ServiceName = serviceNames[index];
                    }
                    else
                    {
                        driverInformationList[index].ServiceName = string.Empty;
                    }
                    if (serviceVersions != null && serviceVersions[index] != null)
                    {
                        driverInformationList[index].ServiceVersion = serviceVersions[index];
                    }
                    else
                    {
                        driverInformationList[index].ServiceVersion = string.Empty;
                    }
                    if (driverPaths != null && driverPaths[index] != null)
                    {
                        driverInformationList[index].DriverPath = driverPaths[index];
                    }
                    else
                    {
                        driverInformationList[index].DriverPath = string.Empty;
                    }
                    if (serviceDates != null && serviceDates[index] != null)
                    {
                        driverInformationList[index].ServiceDate = serviceDates[index];
                    }
                    else
                    {
                        driverInformationList[index].ServiceDate = string.Empty;
                    }
                }
                return driverInformationList;
            }
        }

        public Dictionary<string, string> DiskModelFirmware
        {
            get
            {
                // An empty dictionary is the result if GetDiskInfo throws after its one retry.
                Dictionary<string, string> diskModelFirmware = new Dictionary<string, string>();
                try
                {
                    diskModelFirmware = GetDiskInfo();
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }
                return diskModelFirmware;
            }
        }

        public string[] PnPIDs
        {
            get
            {
                // Collects every hardware ID first, then every compatible ID, each comma-split. If
                // either lookup returns null, the foreach throws, the error is logged, and the IDs
                // gathered so far are returned.
                ArrayList retVec = new ArrayList();
                try
                {

                    string[] deviceHardwareIdsList = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "HardwareID");
                    foreach (string deviceHwId in deviceHardwareIdsList)
                    {
                        string[] items = deviceHwId.Split(',');
                        foreach (string item in items)
                        {
                            retVec.Add(item);
                        }
                    }

                    string[] compatibleHardwareIdsList = GetStrs("DEVICE MANAGER SETTINGS", "Device Manager Hardware IDs", "CompatibleIDs");
                    foreach (string compHwId in compatibleHardwareIdsList)
                    {
                        string[] items = compHwId.Split(',');
                        foreach (string item in items)
                        {
                            retVec.Add(item);
                        }
                    }
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                if (retVec != null)
                {
                    // Order follows the report, and duplicates appearing in both columns are kept.
                    return (string[])retVec.ToArray(typeof(string));
                }
                else
                {
                    return new string[] { string.Empty };
                }
            }
        }

        public string CPU
        {
            get
            {
                string retCPU = string.Empty;
                try
                {
                    // This reads the processor address width, the same value that CPUAddressWidth
                    // returns.
                    retCPU = Device.Processor.AddressWidth;

                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return retCPU;
            }
        }


        public string CPUArchitecture
        {
            get
            {
                string retCPUArchitecture = string.Empty;
                try
                {
                    // Comes from the Device helper's processor data; a failure is logged and an
                    // empty string is returned.
                    retCPUArchitecture = Device.Processor.ProcessorArchitecture;
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return retCPUArchitecture;
            }
        }

        public string CPUAddressWidth
        {
            get
            {
                string retCPUAddressWidth = string.Empty;
                try
                {
                    retCPUAddressWidth = Device.Processor.AddressWidth;

                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return retCPUAddressWidth;
            }
        }


        //Retrieves disk model and firmware revision using WMI, restarting the WMI service once on failure
        private Dictionary<string, string> GetDiskInfo()
        {
            // Counts WMI failures; a single retry is allowed.
            int retry = 0;


            // The dictionary is created once, outside the loop. Entries added before a failure
            // stay, and a retry adds only models not yet present.
            Dictionary<string, string> ret = new Dictionary<string, string>();

            while (true)
            {
                try
                {
                    // Asks WMI only for the two columns used below, across every disk drive.
                    string queryString = "SELECT Model, FirmwareRevision FROM Win32_DiskDrive";
                    ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\CIMV2", queryString);

                    ManagementObjectCollection objectCollection = search.Get();
                    if (objectCollection != null)
                    {
                        foreach (ManagementObject mgmtObj in objectCollection)
                        {
                            string model = mgmtObj["Model"] as string;
                            string firmware = mgmtObj["FirmwareRevision"] as string;

                            // Disks with a blank model or firmware are skipped. For duplicate
                            // models, the first firmware seen is kept, which also stops Add from
                            // throwing on a repeated key.
                            if (!string.IsNullOrEmpty(model) &&
                                !string.IsNullOrEmpty(firmware) &&
                                !ret.ContainsKey(model))
                            {
                                ret.Add(model, firmware);
                            }
                        }
                    }
                }
                catch (ManagementException e)
                {
                    // The first ManagementException restarts the WMI service and reruns the query.
                    // A second one is rethrown to the caller.
                    if (retry++ < 1)
                    {
                        Tools.RestartWMIService();
                        continue;
                    }
                    else
                    {
                        throw e;
                    }
                }

                //if we are here there has been no exception, so break out of the loop
                break;
            }

            return ret;
        }


        /// <summary>
        /// Returns the text of one cell identified by row ID and column ID. It returns null when
        /// nothing matches, and it logs and rethrows any error.
        /// </summary>
        protected string GetSingleValue(string section, string table, string row, string id, string type)
        {
            try
            {
                validateArguments(section, table, row, id, type);
                //The following query should return one node, or none at all
                string query = "//SECTION[@ID='" + section + "']/TABLE[@ID='" + table + "']/ROW[@ID='" + row + "']/" + type + "[@ID='" + id + "']/.";
                // For section and table "Firmware Information", row "System Bios", id "Version"
                // and type STR, the compiled query is //SECTION[@ID='Firmware
                // Information']/TABLE[@ID='Firmware Information']/ROW[@ID='System
                // Bios']/STR[@ID='Version']/.
                XPathNavigator navigator = this.query.CreateNavigator();
                XPathExpression expression = navigator.Compile(query);
                XPathNodeIterator iterator = navigator.Select(expression);
                while (iterator.MoveNext())
                {
                    // Only the first matching node is used; any later ones are ignored.
                    return iterator.Current.Clone().Value.ToString();
                }
            }
            catch (Exception e)
            {
                tvsuLogger.Logger.Log(Level.ERROR, e.Message.ToString());
                throw e;
            }

            return null;
        }

        protected string[] GetMultipleValues(string section, string table, string id, string type)
        {
            validateArguments(section, table, id, type);
            // This query has no ROW ID filter, so every row of the table that has the cell
            // contributes one value, in document order.
            string query = "//SECTION[@ID='" + section + "']/TABLE[@ID='" + table + "']/ROW/" + type + "[@ID='" + id + "']/.";

            XPathNavigator navigator = this.query.CreateNavigator();
            XPathExpression expression = navigator.Compile(query);
            XPathNodeIterator iterator = navigator.Select(expression);
            try
            {
                // Count sizes the array before MoveNext walks the matched nodes. Zero matches give
                // an empty array, not null.
                string[] ret = new string[iterator.Count];
                int i = 0;
                while (iterator.MoveNext())
                {
                    XPathNavigator temp = iterator.Current.Clone();
                    ret[i] = temp.Value.ToString();
                    i++;
                }
                return ret;
            }
            catch (Exception exception)
            {
                // Failures while reading values are logged and give null. Failures from validation
                // or compilation above are not caught here and reach the caller.
                tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
            }

            return null;
        }


        private void validateArguments(string section, string table, string row, string id, string type)
        {
            // Any null argument throws NullReferenceException before a query string is built.
            if (section == null || table == null || row == null || id == null || type == null)
            {
                throw new NullReferenceException("Arguments cannot be null");
            }
            // The type must exactly equal one of the four constants, case-sensitive; for example,
            // "str" is rejected.
            if (!type.Equals(ASC) && !type.Equals(HEX) && !type.Equals(DEC) && !type.Equals(STR))
            {
                throw new ArgumentException("Invalid type: " + type);
            }
        }


        private void validateArguments(string section, string table, string id, string type)
        {
            // An empty row passes the null check, so the row-less form used by GetMultipleValues
            // validates the same way.
            this.validateArguments(section, table, "", id, type);
        }


        public string[] GetStrs(string section, string table, string id)
        {
            // Returns one string per table row having the named STR cell, or null on a read
            // failure.
            return GetMultipleValues(section, table, id, STR);
        }

        public string GetStr(string section, string table, string row, string id)
        {
            // Returns the STR cell from the one row with the given ID, or null when absent.
            return GetSingleValue(section, table, row, id, STR);
        }

        public FirmwareInformation[] FirmwareInformationList
        {
            get
            {
                // A cached list from an earlier successful build is returned as-is.
                if (firmwareInformationList != null)
                {
                    return firmwareInformationList;
                }

                string[] firmwareHardwareIdsList = FirmwareHardwareIdsList;
                string[] firmwareVersionList = FirmwareVersionList;
                // A failed hardware ID query returns null and leaves the cache empty, so the next
                // read tries again.
                if (firmwareHardwareIdsList == null)
                {
                    return null;
                }
                // The hardware ID column sets the number of firmware entries, and the version
                // column is read by the same index.
                firmwareInformationList = new FirmwareInformation[firmwareHardwareIdsList.Length];
                for (int index = 0; index < firmwareInformationList.Length; index++)
                {
                    firmwareInformationList[index] = new FirmwareInformation();

                    if (firmwareHardwareIdsList != null && firmwareHardwareIdsList[index] != null)
                    {
                        List<string> hardIdList = new List<string>();
                        // As in the documented sample row, a cell holding two comma-separated IDs
                        // becomes two entries.
                        string[] hardIds = firmwareHardwareIdsList[index].Split(',');
                        foreach (var hardId in hardIds)
                        {
                            hardIdList.Add(hardId);
                        }
                        firmwareInformationList[index].HardwareIds = hardIdList.ToArray();

                    }
                    else
                    {
                        firmwareInformationList[index].HardwareIds = new string[] { };

                    }
                    // A missing version cell becomes an empty string.
                    if (firmwareVersionList != null && firmwareVersionList[index] != null)
                    {
                        firmwareInformationList[index].FirmwareVersion = firmwareVersionList[index];
                    }
                    else
                    {
                        firmwareInformationList[index].FirmwareVersion = string.Empty;
                    }
                }
                return firmwareInformationList;
            }
        }

        /// <summary>
        /// <![CDATA[
        ///  <SECTION ID="Firmware Information">
        ///   <TABLE ID="Firmware Information">
        ///    <ROW>
        ///     SEQ="1"
        ///     <COL ID="Description" TYPE="STR">EVRITRA 93FUTTC32WW</COL>
        ///     <COL ID="HardwareIDs" TYPE="STR">UEFI\RES_{da606454-9df2-481d-9861-0b470d3ec63d},ACPI\LEN0033</COL>
        ///     <COL ID="FirmwareVersion" TYPE="STR">UEFI 1.16, EC 1.17</COL>
        ///     <COL ID="FirmwareType" TYPE="HEX">00000003</COL>
        ///    </ROW>
        /// ]]>
        /// </summary>
        private string[] FirmwareVersionList
        {
            get
            {
                string[] ret = null;
                try
                {
                    // Reads the FirmwareVersion column shown in the sample above, one value per
                    // row.
                    ret = GetStrs("Firmware Information", "Firmware Information", "FirmwareVersion");
                }
                catch (Exception exception)
                {
                    tvsuLogger.Logger.Log(Level.ERROR, exception.Message.ToString());
                }

                return ret;
            }
        }

    }

}
