/*
 * Declares two enumerations and a contract for detection checks that take string or string-array
 * criteria. RegType maps its members onto RegistryValueKind values, and RegistryLevel numbers six
 * policy and preference scopes. IEgatherDetectionMethods groups its checks into version, BIOS,
 * driver, OS, PnP, system and CPU regions. Every member except HexVersionConverter returns a bool.
 * Implementers decide any state and call order, since none is declared here.
 */
using System;
using System.Management;
using Tvsu.WMI;
using Microsoft.Win32;


namespace Tvsu.Gur
{
    /// <summary>
    /// Members reuse the numeric values of RegistryValueKind, so a RegistryValueKind can be cast to
    /// RegType and back without a lookup.
    /// </summary>
    public enum RegType
    {
        STRING = RegistryValueKind.String,
        BYTEARRAY = RegistryValueKind.Binary,
        INT32 = RegistryValueKind.DWord,
        STRINGARRAY = RegistryValueKind.MultiString,
        /// <summary>
        /// BINARY, DWORD and MULTI_SZ are aliases with the same values as BYTEARRAY, INT32 and
        /// STRINGARRAY, so a switch cannot list both names of a pair as cases, and ToString may
        /// print either name.
        /// </summary>
        BINARY = BYTEARRAY,
        DWORD = INT32,
        MULTI_SZ = STRINGARRAY,
        /// <summary>
        /// 1000 lies outside the values taken from RegistryValueKind above.
        /// </summary>
        UNKNOWN = 1000
    }
    /// <summary>
    /// Numbering starts at 1, so default(RegistryLevel), which is 0, matches no named member.
    /// </summary>
    public enum RegistryLevel
    {
        ComputerPolicies = 1,
        UserPolicies = 2,
        DefaultUserPolicies = 3,
        ComputerPreferences = 4,
        UserPreferences = 5,
        DefaultUserPreferences = 6,
        InvalidLevel = 1000
    }
    public interface IEgatherDetectionMethods
    {
        #region Version Methods

        /// <summary>
        /// Check if the version string passed is a hex version
        /// </summary>
        /// <param name="version">Version string to check</param>
        /// <returns>true if the version is in Hex format</returns>
        bool IsHexVersion(string version);

        /// <summary>
        /// Convert Hex version string to decimal
        /// </summary>
        /// <param name="version">Hex version string</param>
        /// <returns>Decimal version string</returns>
        string HexVersionConverter(string version);

        /// <param name="hardwareids">match ID array</param>
        /// <param name="version">fw version</param>
        /// <param name="hexToDecimal">fw version is presented by hex format</param>
        bool EvalFirmwareVersionByHardwareIDsByVersion(string[] hardwareids, string version, bool hexToDecimal);
        bool EvalWindowsBuildVersionByLevel(string[] levels);
        bool EvalWindowsBuildVersionByVersion(string[] versions);
        bool EvalAddRemovePrograms(string[] ids);

        #endregion Version Methods

        #region BIOS Methods
        bool EvalBiosByLevel(string[] levels);
        bool EvalBiosDate(string[] datesList);
        #endregion BIOS Methods

        #region Driver Methods
        /// <summary>
        /// Both trailing arguments are passed by ref, so callers must assign them before the call,
        /// and an implementation can write values back into them.
        /// </summary>
        bool EvalDriverVersionByHardwareIDByLevel(string[] hardwareid, string level, string date, ref bool isInboxDriver, ref string matchedHardwareId);
        bool EvalDriverVersionByHardwareIDByVersion(string[] hardwareid, string version, string date, ref bool isInboxDriver, ref string matchedHardwareId);
        bool EvalDriverByServiceNameByLevel(string serviceName, string level, string date);
        bool EvalDriverByServiceNameByVersion(string serviceName, string version, string date);
        bool EvalEmbeddedControllerVersionByLevel(string[] levels);
        bool EvalEmbeddedControllerVersionByVersion(string[] versions);
        bool EvalDriverByFileByLevel(string file, string level, string date);
        bool EvalDriverByFileByVersion(string file, string version, string date);
        bool EvalHDDByLevel(string model, string level);
        bool EvalHDDByVersion(string model, string version);
        #endregion Driver Methods

        #region OS Methods
        bool EvalOs(string[] osNames);
        bool EvalOsNLangs(string[] langs);
        bool EvalOsLangs(string[] langsString);
        #endregion OS Methods

        #region PNP Methods
        bool EvalPnPID(string[] pnps);
        #endregion PNP Methods

        #region System Methods
        bool EvalSupportedSystems(string[] system);
        bool EvalSystemVendor(string[] name);
        #endregion System Methods

        #region CPU Methods
        bool EvalCPU(string[] cPUTypes);
        #endregion CPU Methods
    }
}
