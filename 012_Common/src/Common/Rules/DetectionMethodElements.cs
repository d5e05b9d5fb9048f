using System;
using System.Reflection;
using Telrevex.XmlPackageProcessor.Util;

namespace Telrevex.XmlPackageProcessor
{
    /// <summary>
    /// A detection method: a rule the engine evaluates against the machine (Tvsu.Gur.DetectionMethodEvaluator
    /// dispatches on its ElementName). Its values are the XML attributes (scalars) and child elements (lists).
    /// </summary>
    [Serializable]
    public abstract class DetectionMethodElement : IRule
    {
        public abstract string ElementName { get; }

        public RuleType RuleType
        {
            get { return RuleType.DetectionMethod; }
        }

        /// <summary>
        /// A detection method has no rules under it
        /// </summary>
        public RuleList Rules
        {
            get { return new RuleList(); }
        }

        /// <summary>
        /// Two detection methods are equal when they are of one kind with equal values
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanWrite)
                {
                    continue;
                }
                object mine = property.GetValue(this);
                object other = property.GetValue(obj);
                bool equal = mine is Array ? Misc.CompareArrays((Array)mine, other as Array, true) : Object.Equals(mine, other);
                if (!equal)
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return XmlEngine.GetXml(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>&lt;_AddRemovePrograms&gt;&lt;Id&gt;program&lt;/Id&gt;...&lt;/_AddRemovePrograms&gt;</summary>
    [Serializable]
    public class _AddRemoveProgramsElement : DetectionMethodElement
    {
        public string[] Id { get; set; } = new string[0];
        public override string ElementName { get { return "_AddRemovePrograms"; } }
    }

    /// <summary>&lt;_Bios&gt;&lt;Level&gt;GJET84WW^&lt;/Level&gt;...&lt;/_Bios&gt;</summary>
    [Serializable]
    public class _BiosElement : DetectionMethodElement
    {
        public string[] Level { get; set; } = new string[0];
        public override string ElementName { get { return "_Bios"; } }
    }

    /// <summary>&lt;_BiosDate&gt;&lt;Date&gt;2024-05-01&lt;/Date&gt;...&lt;/_BiosDate&gt;</summary>
    [Serializable]
    public class _BiosDateElement : DetectionMethodElement
    {
        public DateTime[] Date { get; set; } = new DateTime[0];
        public override string ElementName { get { return "_BiosDate"; } }
    }

    /// <summary>&lt;_Coreq name="package" level="..." version="..."/&gt;: another package is installed</summary>
    [Serializable]
    public class _CoreqElement : DetectionMethodElement
    {
        public string Name { get; set; }
        public string Level { get; set; }
        public string Version { get; set; }
        public override string ElementName { get { return "_Coreq"; } }
    }

    /// <summary>&lt;_CPUAddressWidth&gt;&lt;CPUType&gt;64&lt;/CPUType&gt;...&lt;/_CPUAddressWidth&gt;</summary>
    [Serializable]
    public class _CPUElement : DetectionMethodElement
    {
        public string[] CPUTypes { get; set; } = new string[0];
        public override string ElementName { get { return "_CPUAddressWidth"; } }
    }

    /// <summary>
    /// &lt;_Driver serviceName="..." file="..." level="..." version="..." date="2024-05-01"&gt;&lt;HardwareID&gt;PCI\VEN_8086&lt;/HardwareID&gt;...&lt;/_Driver&gt;:
    /// the driver of the devices (or of the service, or the file) is at a level or version, and of a date when one is given
    /// </summary>
    [Serializable]
    public class _DriverElement : DetectionMethodElement
    {
        public string ServiceName { get; set; }
        public string File { get; set; }
        public string[] HardwareID { get; set; } = new string[0];
        public string Level { get; set; }
        public string Version { get; set; }
        public bool HasDate { get; set; }
        public DateTime Date { get; set; }
        public override string ElementName { get { return "_Driver"; } }
    }

    /// <summary>&lt;_EmbeddedControllerVersion&gt;&lt;Level&gt;...&lt;/Level&gt; or &lt;Version&gt;...&lt;/Version&gt;&lt;/_EmbeddedControllerVersion&gt;</summary>
    [Serializable]
    public class _EmbeddedControllerVersionElement : DetectionMethodElement
    {
        public string[] Level { get; set; } = new string[0];
        public string[] Version { get; set; } = new string[0];
        public override string ElementName { get { return "_EmbeddedControllerVersion"; } }
    }

    /// <summary>&lt;_ExternalDetection rc="0"&gt;detect.exe /q&lt;/_ExternalDetection&gt;: the program returns the code</summary>
    [Serializable]
    public class _ExternalDetectionElement : DetectionMethodElement
    {
        public string Value { get; set; }
        public string RC { get; set; }
        public override string ElementName { get { return "_ExternalDetection"; } }
    }

    /// <summary>&lt;_FileDate file="..." operator="GTE"&gt;&lt;Date timeZone="0"&gt;2024-05-01&lt;/Date&gt;...&lt;/_FileDate&gt;</summary>
    [Serializable]
    public class _FileDateElement : DetectionMethodElement
    {
        public string File { get; set; }
        public string OperatorDT { get; set; }
        public DateTime[] Date { get; set; } = new DateTime[0];
        public short[] TimeZone { get; set; } = new short[0];
        public override string ElementName { get { return "_FileDate"; } }
    }

    /// <summary>&lt;_FileVersion file="..." level="..." version="1.0^"/&gt;</summary>
    [Serializable]
    public class _FileVersionElement : DetectionMethodElement
    {
        public string File { get; set; }
        public string Level { get; set; }
        public string Version { get; set; }
        public override string ElementName { get { return "_FileVersion"; } }
    }

    /// <summary>&lt;_FileExists&gt;%WINDOWS%\file.dll&lt;/_FileExists&gt;</summary>
    [Serializable]
    public class _FileExistsElement : DetectionMethodElement
    {
        public string File { get; set; }
        public override string ElementName { get { return "_FileExists"; } }
    }

    /// <summary>&lt;_FreeSpace operator="GTE" diskSpace="1024"/&gt;</summary>
    [Serializable]
    public class _FreeSpaceElement : DetectionMethodElement
    {
        public string OperatorFS { get; set; }
        public string DiskSpace { get; set; }
        public override string ElementName { get { return "_FreeSpace"; } }
    }

    /// <summary>&lt;_HDD model="..." level="..." version="..."/&gt;</summary>
    [Serializable]
    public class _HDDElement : DetectionMethodElement
    {
        public string Model { get; set; }
        public string Level { get; set; }
        public string Version { get; set; }
        public override string ElementName { get { return "_HDD"; } }
    }

    /// <summary>&lt;_Ioctl&gt;&lt;Device type="GWWAN" index="0" parameter=""/&gt;...&lt;/_Ioctl&gt;</summary>
    [Serializable]
    public class _IoctlElement : DetectionMethodElement
    {
        public DeviceElement[] Devices { get; set; } = new DeviceElement[0];
        public override string ElementName { get { return "_Ioctl"; } }
    }

    /// <summary>&lt;_MemDetect operator="GTE" memory="4096"/&gt; (operator EQ, NEQ, GT, LT, GTE, LTE or MASK; memory in MB)</summary>
    [Serializable]
    public class _MemDetectElement : DetectionMethodElement
    {
        public string OperatorMD { get; set; }
        public string Memory { get; set; }
        public override string ElementName { get { return "_MemDetect"; } }
    }

    /// <summary>&lt;_OpticalDriveDetection&gt;&lt;DriveType&gt;DVD-ROM&lt;/DriveType&gt;&lt;DeviceName&gt;...&lt;/DeviceName&gt;&lt;/_OpticalDriveDetection&gt;</summary>
    [Serializable]
    public class _OpticalDriveDetectionElement : DetectionMethodElement
    {
        public string[] DriveType { get; set; } = new string[0];
        public string[] DeviceName { get; set; } = new string[0];
        public override string ElementName { get { return "_OpticalDriveDetection"; } }
    }

    /// <summary>&lt;_OS&gt;&lt;OS&gt;WIN10&lt;/OS&gt;...&lt;/_OS&gt;</summary>
    [Serializable]
    public class _OSElement : DetectionMethodElement
    {
        public string[] OsNames { get; set; } = new string[0];
        public override string ElementName { get { return "_OS"; } }
    }

    /// <summary>&lt;_OSLang&gt;&lt;Lang&gt;EN&lt;/Lang&gt;...&lt;/_OSLang&gt;</summary>
    [Serializable]
    public class _OSLangElement : DetectionMethodElement
    {
        public Language[] Langs { get; set; } = new Language[0];
        public override string ElementName { get { return "_OSLang"; } }
    }

    /// <summary>&lt;_OSNLang&gt;&lt;Lang&gt;...&lt;/Lang&gt;...&lt;/_OSNLang&gt;: the native language of the OS</summary>
    [Serializable]
    public class _OSNLangElement : DetectionMethodElement
    {
        public string[] Langs { get; set; } = new string[0];
        public override string ElementName { get { return "_OSNLang"; } }
    }

    /// <summary>&lt;_PnPID&gt;PCI\VEN_8086&amp;DEV_1234&lt;/_PnPID&gt;</summary>
    [Serializable]
    public class _PnPIDElement : DetectionMethodElement
    {
        public string PnPId { get; set; }
        public override string ElementName { get { return "_PnPID"; } }
    }

    /// <summary>&lt;_RegistryKey&gt;HKLM\SOFTWARE\...&lt;/_RegistryKey&gt;</summary>
    [Serializable]
    public class _RegistryKeyElement : DetectionMethodElement
    {
        public string Key { get; set; }
        public override string ElementName { get { return "_RegistryKey"; } }
    }

    /// <summary>
    /// &lt;_RegistryKeyValue type="RK_STRING" key="HKLM\..." keyName="value name" keyValue="..." level="..." version="..."/&gt;:
    /// the value equals keyValue, or is at the level or version
    /// </summary>
    [Serializable]
    public class _RegistryKeyValueElement : DetectionMethodElement
    {
        public KeyType Type { get; set; }
        public string Key { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public string Level { get; set; }
        public string Version { get; set; }
        public override string ElementName { get { return "_RegistryKeyValue"; } }
    }

    /// <summary>&lt;_SupportedSystems&gt;&lt;System&gt;20XW&lt;/System&gt;...&lt;/_SupportedSystems&gt;</summary>
    [Serializable]
    public class _SupportedSystemsElement : DetectionMethodElement
    {
        public string[] System { get; set; } = new string[0];
        public override string ElementName { get { return "_SupportedSystems"; } }
    }

    /// <summary>&lt;_SystemVendor&gt;&lt;Name&gt;...&lt;/Name&gt;...&lt;/_SystemVendor&gt;</summary>
    [Serializable]
    public class _SystemVendorElement : DetectionMethodElement
    {
        public string[] Name { get; set; } = new string[0];
        public override string ElementName { get { return "_SystemVendor"; } }
    }

    /// <summary>&lt;_WindowsBuildVersion&gt;&lt;Level&gt;...&lt;/Level&gt; or &lt;Version&gt;...&lt;/Version&gt;&lt;/_WindowsBuildVersion&gt;</summary>
    [Serializable]
    public class _WindowsBuildVersionElement : DetectionMethodElement
    {
        public string[] Level { get; set; } = new string[0];
        public string[] Version { get; set; } = new string[0];
        public override string ElementName { get { return "_WindowsBuildVersion"; } }
    }

    /// <summary>&lt;_Firmware version="..." hexToDecimal="True"&gt;&lt;HardwareID&gt;...&lt;/HardwareID&gt;...&lt;/_Firmware&gt;</summary>
    [Serializable]
    public class _FirmwareElement : DetectionMethodElement
    {
        public string Version { get; set; }
        public bool HexToDecimal { get; set; }
        public string[] HardwareIDs { get; set; } = new string[0];
        public override string ElementName { get { return "_Firmware"; } }
    }
}
