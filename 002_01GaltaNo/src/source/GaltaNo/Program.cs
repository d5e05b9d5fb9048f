/*
 * Collects machine and operating system facts through WMI queries and the kernel32 GetProductInfo
 * call, and writes them as two tables inside one section of an XML document through a shared
 * static XmlHelper. Execute creates the helper, opens the document and a "GALTANO" section, then
 * fills a "GaltaNo" table from computer-system, BIOS and product queries and an "Operating System"
 * table from processor and OS queries, then closes the section and document. Both table builders
 * follow the same order: create table, declare a column count, create a row, insert named values,
 * close row, close table. Query exceptions inside a builder are swallowed, so its row and table
 * are still closed. Exceptions that escape to Execute make it return 1.
 */
using Microsoft.Win32;
using Provider.Util;
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace taltaVel
{
    /// <summary>
    /// Static entry point and helpers; every method writes through the single helper field, so they
    /// must run after Execute has created and opened it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Assigned in Execute before either table builder runs; both builders use it without a
        /// null check.
        /// </summary>
        private static XmlHelper helper;

        ////https://docs.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getproductinfo
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern int GetProductInfo(
               UInt32 osmaj,
               UInt32 osmin,
               UInt32 spmaj,
               UInt32 spmin,
           ref UInt32 ProductType
               );

        /// <summary>
        /// Writes one row of identity values (name, vendor, model, serial, BIOS, user, UUID) and
        /// always returns 0, even when a query failed partway.
        /// </summary>
        private static int GetSystemSummary()
        {
            helper.CreateTable("GaltaNo");
            // The count passed here matches the seven values inserted below when each WMI query
            // yields exactly one object.
            helper.InsertCols(7);

            // Stays null if the computer-system query yields no object, in which case null is what
            // gets inserted as Current User.
            string user = null;
            helper.CreateRow();
            ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_ComputerSystem");
            try
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    // Each property read maps a null value and an empty string alike to "Unknown".
                    string Name = mo.Properties["Name"].Value == null ? "Unknown" : mo.Properties["Name"].Value.ToString();
                    if (Name.Length == 0)
                        Name = "Unknown";

                    // Computer Name and Current User go through InsertSTR, while every other value
                    // here goes through InsertASC.
                    helper.InsertSTR("Computer Name", Name);

                    Name = mo.Properties["Manufacturer"].Value == null ? "Unknown" : mo.Properties["Manufacturer"].Value.ToString();
                    if (Name.Length == 0)
                        Name = "Unknown";

                    helper.InsertASC("System Vendor", Name);

                    Name = mo.Properties["Model"].Value == null ? "Unknown" : mo.Properties["Model"].Value.ToString();
                    if (Name != null)
                    {
                        if (Name.Length == 0)
                            Name = "Unknown";
                    }
                    helper.InsertASC("System Model", Name);

                    Name = mo.Properties["UserName"].Value == null ? "Unknown" : mo.Properties["UserName"].Value.ToString();
                    if (Name.Length == 0)
                        Name = "Unknown";

                    user = Regex.Replace(Name, @"(.+)(\\)(.+)", "$3");
                }



                // Reuses mos for the next query, so the finally block disposes whichever searcher
                // mos references when control leaves the try.
                mos = new ManagementObjectSearcher("select * from Win32_BIOS");
                foreach (ManagementObject mo in mos.Get())
                {
                    string Name = mo.Properties["SerialNumber"].Value == null ? "Unknown" : mo.Properties["SerialNumber"].Value.ToString();
                    // A serial made only of spaces counts as missing: "   " strips to "" and is
                    // reported as "Unknown".
                    string Nospace = Name.Replace(" ", "");
                    if (Nospace.Length == 0)
                        Name = "Unknown";

                    if (Name.Length == 0)
                        Name = "Unknown";
  
                    helper.InsertASC("System Serial Number", Name);

                    Name = mo.Properties["Caption"].Value == null ? "Unknown" : mo.Properties["Caption"].Value.ToString();
                    if (Name.Length == 0)
                        Name = "Unknown";

                    string Version = mo.Properties["Version"].Value == null ? "Unknown" : mo.Properties["Version"].Value.ToString();
                    if (Version.Length == 0)
                        Version = "Unknown";

                    // When the caption is the generic "Default System BIOS", the BIOS Version
                    // string is reported instead, so a caption of that text with Version "1.2" is
                    // written as "1.2".
                    if (Name.Equals("Default System BIOS"))
                        Name = Version;

                    helper.InsertASC("BIOS Version", Name);
                }

                // Inserted after the BIOS loop, so Current User lands between BIOS Version and
                // UUID in the row.
                helper.InsertSTR("Current User", user);

                mos = new ManagementObjectSearcher("select * from Win32_ComputerSystemProduct");
                foreach (ManagementObject mo in mos.Get())
                {
                    string UUID = mo.Properties["UUID"].Value == null ? "Unknown" : mo.Properties["UUID"].Value.ToString();
                    // Dashes are stripped, so "1234-ABCD-5678" is written as "1234ABCD5678"; a
                    // value that is blank after removing spaces becomes "Unknown".
                    UUID = UUID.Replace("-", "");
                    if (UUID.Replace(" ", "").Length == 0)
                        UUID = "Unknown";

                    if (UUID.Length == 0)
                        UUID = "Unknown";

                    helper.InsertASC("UUID", UUID);
                }


            }
            catch (Exception)
            {

            }
            finally
            {
                if (mos != null)
                    mos.Dispose();
            }
            // Because the catch above swallows every exception, these closes run even when a query
            // fails midway, leaving a row with fewer values than declared.
            helper.CloseRow();
            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Builds the "Operating System" row: OS vendor, caption, version, build and service level
        /// from WMI, a derived edition label, and CPU values read from the processor query
        /// beforehand.
        /// </summary>
        private static int GetOperatingSystem()
        {
            helper.CreateTable("Operating System");
            helper.InsertCols(8);

            helper.CreateRow();

            // ProductType and ProductSuite feed the edition checks, and SPMajor and SPMinor are
            // passed to GetProductInfo.
            UInt32 MajorVersion = 0, MinorVersion = 0, Build = 0, ProductType = 0, ProductSuite = 0;
            UInt16 SPMajor = 0, SPMinor = 0;
            ushort addressWidth = 0, Architecture = 0;

            // With several processor objects, the loop overwrites the values each time, so the
            // last object's values are reported.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor");
            string CPUDescription = "Unknown";
            try
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // A missing property is read as "0", and a failed query leaves Architecture at
                    // 0; either way the architecture is reported as "x86".
                    Architecture = UInt16.Parse(queryObj.Properties["Architecture"].Value == null ? "0" : queryObj.Properties["Architecture"].Value.ToString());
                    addressWidth = UInt16.Parse(queryObj.Properties["AddressWidth"].Value == null ? "0" : queryObj.Properties["AddressWidth"].Value.ToString());
                    CPUDescription = queryObj.Properties["Description"].Value == null ? "Unknown" : queryObj.Properties["Description"].Value.ToString();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (searcher != null)
                    searcher.Dispose();
            }
            string CPUArchitecture;
            // Maps the WMI Architecture code to a label, for example 9 gives "x64"; codes not
            // listed, such as 4 or 5, give "Unknown".
            switch (Architecture)
            {
                case 0:
                    CPUArchitecture = "x86";
                    break;
                case 1:
                    CPUArchitecture = "MIPS";
                    break;
                case 2:
                    CPUArchitecture = "Alpha";
                    break;
                case 3:
                    CPUArchitecture = "PowerPC";
                    break;
                case 6:
                    CPUArchitecture = "IPF";
                    break;
                case 9:
                    CPUArchitecture = "x64";
                    break;
                case 10:
                    CPUArchitecture = "WOW64";
                    break;
                default:
                    CPUArchitecture = "Unknown";
                    break;
            }

            // These values are only a seed; the WMI Version parse below replaces them for each OS
            // object.
            OperatingSystem ver = Environment.OSVersion;
            MajorVersion = (uint)ver.Version.Major;
            MinorVersion = (uint)ver.Version.Minor;
            Build = (uint)ver.Version.Build;


            ManagementObjectSearcher os = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            try
            {
                foreach (ManagementObject oss in os.Get())
                {
                    string Vendor = oss.Properties["Manufacturer"].Value == null ? null : oss.Properties["Manufacturer"].Value.ToString();
                    helper.InsertASC("Vendor", Vendor);

                    string Name = oss.Properties["Caption"].Value == null ? null : oss.Properties["Caption"].Value.ToString();
                    helper.InsertASC("Name", Name);

                    // Version is read without a null check and split into at least three parts; a
                    // missing or shorter value throws, and the outer catch then skips the rest of
                    // this row.
                    string Version = oss.Properties["Version"].Value.ToString();
                    // TryParse writes 0 on failure, so a non-numeric part yields 0 rather than
                    // keeping the Environment value; "10.0.22631" gives major 10, minor 0, build
                    // 22631.
                    UInt32.TryParse(Version.Split('.')[0], out MajorVersion);
                    UInt32.TryParse(Version.Split('.')[1], out MinorVersion);
                    UInt32.TryParse(Version.Split('.')[2], out Build);

                    // Only major and minor are reported, so "10.0.22631" is written as "10.0".
                    Version = MajorVersion.ToString() + "." + MinorVersion.ToString();
                    helper.InsertASC("Version", Version);

                    string BuildNumber = oss.Properties["BuildNumber"].Value == null ? null : oss.Properties["BuildNumber"].Value.ToString();
                    helper.InsertASC("Build", BuildNumber);

                    string ServicePack = oss.Properties["CSDVersion"].Value == null ? null : oss.Properties["CSDVersion"].Value.ToString();

                    helper.InsertASC("Service Level", ServicePack);

                    // A missing OSType defaults to 18, which sends the edition logic down the NT
                    // branch.
                    string OSType = oss.Properties["OSType"].Value == null ? "18" : oss.Properties["OSType"].Value.ToString();
                    // UInt16.Parse throws on a non-numeric value, which the outer catch turns into
                    // a truncated row.
                    ushort OSTYPE = UInt16.Parse(OSType);

                    // Defaults that stand if the property cannot be parsed; with ProductType 1 a
                    // 5.0 system is labelled "W2K-PRO".
                    ProductType = 1;
                    try
                    {
                        OSType = oss.Properties["ProductType"].Value == null ? "1" : oss.Properties["ProductType"].Value.ToString();
                        ProductType = UInt32.Parse(OSType);
                    }
                    catch (Exception)
                    {
                    }
                    // The default 512 has the bit tested for the XP Home label, so a 5.1 system
                    // with an unreadable SuiteMask is labelled "WXP-HOME".
                    ProductSuite = 512;
                    try
                    {
                        OSType = oss.Properties["SuiteMask"].Value == null ? "0" : oss.Properties["SuiteMask"].Value.ToString();
                        ProductSuite = UInt32.Parse(OSType);
                    }
                    catch (Exception)
                    {

                    }
                    // SPVer is set only when CSDVersion is present and the major service pack
                    // number is nonzero; major "2" gives ".SP2", appended to the edition label
                    // later.
                    string SPVer = null;
                    OSType = oss.Properties["ServicePackMajorVersion"].Value == null ? null : oss.Properties["ServicePackMajorVersion"].Value.ToString();

                    uint spmajor = 0;
                    if (OSType != null)
                        spmajor = UInt32.Parse(OSType);
                    if (ServicePack != null && spmajor != 0 && OSType != null)
                    {
                        SPVer = ".SP";
                        SPVer += OSType;
                    }

                    // Kept for the GetProductInfo calls on 6.x systems; stays 0 when the property
                    // is missing.
                    if (OSType != null)
                        SPMajor = UInt16.Parse(OSType);

                    OSType = oss.Properties["ServicePackMinorVersion"].Value == null ? null : oss.Properties["ServicePackMinorVersion"].Value.ToString();
                    if (OSType != null)
                        SPMinor = UInt16.Parse(OSType);

                    string temp = null;
                    // OSType 17 covers the 4.x consumer line: 4.10 gives "98", or "98SE" when the
                    // second CSDVersion character is A or B (for example " A"), and 4.90 gives
                    // "ME". Other versions leave temp null, and no service pack suffix is added
                    // here.
                    if (OSTYPE == 17)
                    {
                        if (MajorVersion == 4 && MinorVersion == 10)
                        {
                            temp = "98";
                            if (ServicePack != null && ServicePack.Length >= 2)
                                if (ServicePack[1] == 'A' || ServicePack[1] == 'B')
                                    temp += "SE";
                        }

                        if (MajorVersion == 4 && MinorVersion == 90)
                            temp = "ME";
                    }
                    else if (OSTYPE == 18)
                    {

                        // Starts from "NT" and is overwritten by the version checks below; a
                        // version none of them matches is reported as plain "NT".
                        temp = "NT";


                        if (MajorVersion == 5 && MinorVersion == 0)
                        {
                            temp = "W2K";
                            // For 5.0, ProductType 1 gives "W2K-PRO"; otherwise bit 2 of the suite
                            // mask selects "W2K-ADVSRV", else "W2K-SRV", so ProductType 3 with
                            // SuiteMask 2 gives "W2K-ADVSRV".
                            if (ProductType == 1)
                                temp += "-PRO";
                            else
                                if ((ProductSuite & 2) != 0)
                                temp += "-ADVSRV";
                            else
                                temp += "-SRV";
                        }

                        if (MajorVersion == 5 && MinorVersion == 1)
                        {
                            temp = "WXP";
                            // For 5.1, bit 512 of the suite mask selects "WXP-HOME"; any other
                            // mask gives "WXP-PRO".
                            if ((ProductSuite & 512) != 0)
                                temp += "-HOME";
                            else
                                temp += "-PRO";
                        }

                        // Every 5.2 system gets the same label regardless of product type or
                        // suite.
                        if (MajorVersion == 5 && MinorVersion == 2)
                            temp = "W2K3-STD";

                        if (MajorVersion == 6)
                        {

                            if (MinorVersion == 0)
                            {

                                try

                                {

                                    UInt32 product = 0;

                                    // For 6.0 the call must return exactly 1 for the product code
                                    // to be used; any other return or an exception falls back to
                                    // "VS-BUS".
                                    if (GetProductInfo(MajorVersion, MinorVersion, SPMajor, SPMinor, ref product) == 1)
                                    {

                                        // The product code selects the label: for example 1 gives
                                        // "VS-HOMEULT", 2 or 5 give "VS-HOMEBASIC", codes 7–10,
                                        // 12–15 and 17–25 give "WINSRV2K8", and unlisted codes
                                        // give "VS-BUS".
                                        switch (product)

                                        {

                                            case 1:

                                                temp = "VS-HOMEULT";

                                                break;
                                            case 2:
                                            case 5:

                                                temp = "VS-HOMEBASIC";

                                                break;

                                            case 3:

                                                temp = "VS-HOMEPREM";

                                                break;

                                            case 6:

                                            case 16:

                                                temp = "VS-BUS";

                                                break;

                                            case 4:

                                                temp = "VS-ENT";

                                                break;

                                            case 11:

                                                temp = "VS-STARTER";

                                                break;

                                            case 7:

                                            case 8:

                                            case 9:

                                            case 10:

                                            case 12:

                                            case 13:

                                            case 14:

                                            case 15:

                                            case 17:

                                            case 18:

                                            case 19:

                                            case 20:

                                            case 21:

                                            case 22:

                                            case 23:

                                            case 24:

                                            case 25:

                                                temp = "WINSRV2K8";

                                                break;

                                            default:

                                                temp = "VS-BUS";

                                                break;

                                        }

                                    }

                                    else

                                    {

                                        temp = "VS-BUS";

                                    }

                                }

                                catch (Exception)

                                {

                                    temp = "VS-BUS";

                                }




                            }

                            if (MinorVersion == 1)
                            {

                                try

                                {
                                    UInt32 product = 0;

                                    // For 6.1 the same exactly-1 check applies, and a failed call
                                    // or exception falls back to "WIN7-PRO".
                                    if (GetProductInfo(MajorVersion, MinorVersion, SPMajor, SPMinor, ref product) == 1)
                                    {

                                        // For example 1 or 28 give "WIN7-ULT", 48 or 49 give
                                        // "WIN7-PRO", codes 7–10, 12–15, 17–25 and 29–46 give
                                        // "WINSRV2K8-R2", and unlisted codes give "WIN7-PRO".
                                        switch (product)

                                        {

                                            case 1:

                                            case 28:

                                                temp = "WIN7-ULT";

                                                break;

                                            case 6:

                                            case 16:

                                                temp = "WIN7-BUS";

                                                break;

                                            case 4:

                                            case 27:

                                                temp = "WIN7-ENT";

                                                break;

                                            case 2:

                                            case 5:

                                                temp = "WIN7-HOMEBASIC";

                                                break;

                                            case 3:

                                            case 26:

                                                temp = "WIN7-HOMEPREM";

                                                break;

                                            case 11:

                                                temp = "WIN7-STARTER";

                                                break;
                                            case 48:
                                            case 49:

                                                temp = "WIN7-PRO";
                                                break;


                                            case 7:

                                            case 8:

                                            case 9:

                                            case 10:

                                            case 12:

                                            case 13:

                                            case 14:

                                            case 15:

                                            case 17:

                                            case 18:

                                            case 19:

                                            case 20:

                                            case 21:

                                            case 22:

                                            case 23:

                                            case 24:

                                            case 25:

                                            case 29:

                                            case 30:

                                            case 31:

                                            case 32:

                                            case 33:

                                            case 34:

                                            case 35:

                                            case 36:

                                            case 37:

                                            case 38:

                                            case 39:

                                            case 40:

                                            case 41:

                                            case 42:

                                            case 43:

                                            case 44:

                                            case 45:

                                            case 46:

                                                temp = "WINSRV2K8-R2";

                                                break;


                                            default:

                                                temp = "WIN7-PRO";

                                                break;

                                        }

                                    }

                                    else

                                    {

                                        temp = "WIN7-PRO";

                                    }

                                }

                                catch (Exception)

                                {

                                    temp = "WIN7-PRO";

                                }

                            }

                            if (MinorVersion == 2)
                            {

                                try

                                {
                                    UInt32 product = 0;

                                    // From 6.2 onward any nonzero return is accepted; the fallback
                                    // on failure or exception is plain "WIN8".
                                    if (GetProductInfo(MajorVersion, MinorVersion, SPMajor, SPMinor, ref product) != 0)
                                    {

                                        // Codes 4, 27 and 70 give "WIN8-ENT", codes 48, 49, 69 and
                                        // 103 give "WIN8-PRO", and any other code gives "WIN8".
                                        switch (product)

                                        {



                                            case 4:
                                            case 27:
                                            case 70:

                                                temp = "WIN8-ENT";

                                                break;

                                            case 48:
                                            case 49:
                                            case 69:
                                            case 103:

                                                temp = "WIN8-PRO";

                                                break;


                                            default:

                                                temp = "WIN8";
                                                break;

                                        }

                                    }

                                    else

                                    {

                                        temp = "WIN8";

                                    }

                                }

                                catch (Exception)

                                {

                                    temp = "WIN8";

                                }
                            }

                            if (MinorVersion == 3)
                            {

                                try

                                {

                                    UInt32 product = 0;

                                    // Same code grouping as the 6.2 block, with "WIN81" labels and
                                    // "WIN81" as the fallback.
                                    if (GetProductInfo(MajorVersion, MinorVersion, SPMajor, SPMinor, ref product) != 0)
                                    {

                                        switch (product)

                                        {



                                            case 4:
                                            case 27:
                                            case 70:

                                                temp = "WIN81-ENT";

                                                break;

                                            case 48:
                                            case 49:
                                            case 69:
                                            case 103:

                                                temp = "WIN81-PRO";

                                                break;


                                            default:

                                                temp = "WIN81";

                                                break;

                                        }

                                    }

                                    else

                                    {

                                        temp = "WIN81";

                                    }

                                }

                                catch (Exception)

                                {

                                    temp = "WIN81";

                                }


                            }


                        }
                        // Major version 10 covers both releases, so the build number decides:
                        // 22631 gives "WIN11", 19045 gives "WIN10".
                        if (MajorVersion == 10)
                            temp = Build >= 22000 ? "WIN11" : "WIN10";

                        // Appends the service pack suffix built earlier, so "WXP-PRO" with service
                        // pack 3 becomes "WXP-PRO.SP3".
                        if (SPVer != null)
                            temp = temp + SPVer;
                    }

                    // temp is null when OSType is neither 17 nor 18, or is 17 with a version other
                    // than 4.10 or 4.90.
                    helper.InsertASC("OS", temp);
                    // The CPU values come from the processor query above but are inserted inside
                    // this loop, so they are written once per OS object, and not at all if the OS
                    // query yields nothing or throws first.
                    helper.InsertASC("CPU Architecture", CPUArchitecture);
                    helper.InsertASC("CPU Address Width", addressWidth.ToString());
                    helper.InsertSTR("CPU Family", CPUDescription);

                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (os != null)
                    os.Dispose();
            }
            // Reached even after a swallowed OS query exception, so the table is always closed.
            helper.CloseRow();
            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Returns 0 when both tables were written and 1 if an exception reaches this level; the
        /// document is closed in either case.
        /// </summary>
        public static int Execute(string path)
        {
            try
            {
                helper = new XmlHelper();
                helper.CreateXml(path);
                // Both tables are nested in this section, which must be closed before the document
                // is closed in the finally block.
                helper.CreateSection("GALTANO");


                // Call order fixes table order in the section; the builders' return values are
                // ignored, since both always return 0.
                GetSystemSummary();
                GetOperatingSystem();

                helper.CloseSection();

            }
            catch (Exception)
            {
                return 1;
            }

            finally
            {
                // Runs after both the success and the failure path, so the document is closed
                // before the 0 or 1 result is returned.
                helper.CloseXml();
            }

            return 0;

        }


        static void Main(string[] args)
        {
            // The return value of Execute is discarded, so the process exit code does not show
            // whether collection failed.
            Program.Execute("test.xml");
        }
    }
}
