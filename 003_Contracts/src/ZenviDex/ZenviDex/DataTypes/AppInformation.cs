/*
 * XML description of a downloadable application: its identity and version, where to fetch it, a
 * checksum, how to run its installer and read the exit codes, how to tell whether it is already
 * installed, and how to launch it. Nested types map attributes and element text so one file can
 * hold a whole entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Telrevex.DataTypes
{
    [Serializable]
    [XmlRoot("AppInformation")]
    public class AppInformation
    {
        [XmlElement("AppID")]
        public string AppID { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("Version")]
        public string Version { get; set; }

        [XmlElement("Location")]
        public LocationType Location { get; set; }

        [XmlElement("CheckSum")]
        public string CheckSum { get; set; }

        [XmlElement("CompanyName")]
        public string CompanyName { get; set; }

        /// <summary>
        /// With IsNullable false, a null Install is left out of the XML rather than written as a
        /// nil element. The same applies to InstallerName.
        /// </summary>
        [XmlElement("Install", IsNullable = false)]
        public InstallType Install { get; set; }

        [XmlElement("InstallerName", IsNullable = false)]
        public string InstallerName { get; set; }

        [XmlElement("DetectInstall")]
        public DetectInstallType DetectInstall { get; set; }

        [XmlElement("LaunchPath")]
        public string LaunchPath { get; set; }

        [XmlElement("LaunchByAppFamilyName")]
        public string LaunchByAppFamilyName { get; set; }
    }

    [Serializable]
    public class DetectInstallType
    {
        /// <summary>
        /// The element name chosen in the XML decides which validation type is created. This slot
        /// accepts five names. AppFamilyName can appear only nested inside And, Or or Not, whose
        /// Items list also allows it.
        /// </summary>
        [XmlElement("And", typeof(AndType))]
        [XmlElement("FileExists", typeof(FileExistsValidation))]
        [XmlElement("Not", typeof(NotType))]
        [XmlElement("Or", typeof(OrType))]
        [XmlElement("Registry", typeof(RegistryValidation))]
        public object Item { get; set; }
    }

    [Serializable]
    public class InstallType
    {
        [XmlElement("CmdParameter")]
        public CmdLineType CmdParameter { get; set; }

        /// <summary>
        /// Maps installer exit codes to a type and a comment. Each ReturnCode holds Value and Type
        /// as attributes and the comment as text.
        /// </summary>
        [XmlArray("Result")]
        [XmlArrayItem(typeof(ReturnCode))]
        public List<ReturnCode> Result { get; set; }

        /// <summary>
        /// Visible defaults to true, so an Install element without the attribute deserializes as
        /// visible.
        /// </summary>
        [XmlAttribute("Visible")]
        public bool Visible { get; set; } = true;
    }

    [Serializable]
    public class ReturnCode
    {
        [XmlAttribute]
        public int Value { get; set; }

        [XmlAttribute]
        public ReturnCodeType Type { get; set; }

        [XmlText]
        public string ResultComment { get; set; }
    }

    [Serializable]
    public class LocationType
    {
        [XmlAttribute("IsCab")]
        public bool IsCab { get; set; }

        [XmlAttribute("CabFileName")]
        public string CabFileName { get; set; }

        /// <summary>
        /// The XML attribute is spelled Urltype, unlike the property name. The URL itself is the
        /// element text.
        /// </summary>
        [XmlAttribute("Urltype")]
        public UrlType UrlType { get; set; }

        [XmlText]
        public string Url { get; set; }
    }

    [Serializable]
    public class CmdLineType
    {
        /// <summary>
        /// Context is an attribute, and the command-line text is the element body.
        /// </summary>
        [XmlAttribute("Context")]
        public InstallContext Context { get; set; }

        [XmlText]
        public string Content { get; set; }
    }
}
