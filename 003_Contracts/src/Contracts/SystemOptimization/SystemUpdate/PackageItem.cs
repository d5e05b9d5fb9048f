namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Newtonsoft.Json;
    using System.Xml.Serialization;

    /// <summary>
    /// Package Item
    /// </summary>
    public sealed class PackageItem
    {
        /// <summary>
        /// Gets or sets package index
        /// </summary>
        [JsonProperty("packageItemIndex")]
        [XmlElement(ElementName = "PackageItemIndex")]
        public string PackageItemIndex { get; set; }

        /// <summary>
        /// Gets or sets package ID
        /// </summary>
        [JsonProperty("packageID")]
        [XmlElement(ElementName = "PackageID")]
        public string PackageID { get; set; }

        /// <summary>
        /// Gets or sets package Name
        /// </summary>
        [JsonProperty("packageName")]
        [XmlElement(ElementName = "packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets package Display Name
        /// </summary>
        [JsonProperty("packageDisplayName")]
        [XmlElement(ElementName = "PackageDisplayName")]
        public string PackageDisplayName { get; set; }

        /// <summary>
        /// Gets or sets package state
        /// </summary>
        [JsonProperty("packageState")]
        [XmlElement(ElementName = "PackageState")]
        public string PackageState { get; set; }

        /// <summary>
        /// Gets or sets package Reboot Type
        /// </summary>
        [JsonProperty("packageRebootType")]
        [XmlElement(ElementName = "PackageRebootType")]
        public string PackageRebootType { get; set; }

        /// <summary>
        /// Gets or sets package version
        /// </summary>
        [JsonProperty("packageVersion")]
        [XmlElement(ElementName = "PackageVersion")]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets or sets package Type
        /// </summary>
        [JsonProperty("packageType")]
        [XmlElement(ElementName = "PackageType")]
        public string PackageType { get; set; }

        /// <summary>
        /// Gets or sets package disk space required
        /// </summary>
        [JsonProperty("diskSpaceRequired")]
        [XmlElement(ElementName = "DiskSpaceRequired")]
        public string DiskSpaceRequired { get; set; }

        /// <summary>
        /// Gets or sets Package vendor
        /// </summary>
        [JsonProperty("packageVendor")]
        [XmlElement(ElementName = "PackageVendor")]
        public string PackageVendor { get; set; }

        /// <summary>
        /// Gets or sets package Readme URL
        /// </summary>
        [JsonProperty("readmeUrl")]
        [XmlElement(ElementName = "ReadmeUrl")]
        public string ReadmeUrl { get; set; }

        /// <summary>
        /// Gets or sets package release date
        /// </summary>
        [JsonProperty("packageReleaseDate")]
        [XmlElement(ElementName = "PackageReleaseDate")]
        public string PackageReleaseDate { get; set; }

        /// <summary>
        /// Gets or sets package type
        /// </summary>
        [JsonProperty("type")]
        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets package severity
        /// </summary>
        [JsonProperty("packageSeverity")]
        [XmlElement(ElementName = "PackageSeverity")]
        public string PackageSeverity { get; set; }

        /// <summary>
        /// Gets or sets package install date
        /// </summary>
        [JsonProperty("installDate")]
        [XmlElement(ElementName = "InstallDate")]
        public string InstallDate { get; set; }

        /// <summary>
        /// Gets or sets package size
        /// </summary>
        [JsonProperty("packageSize")]
        [XmlElement(ElementName = "PackageSize")]
        public string PackageSize { get; set; }

        /// <summary>
        /// Initializes a new instance of the PackageItem class.
        /// </summary>
        public PackageItem()
        {
            // Every string field starts empty, so readers get "" instead of null. XmlSerializer
            // then writes an empty element where a null string would leave the element out, and
            // JSON output carries "" instead of null.
            this.PackageItemIndex = string.Empty;
            this.PackageID = string.Empty;
            // PackageName is not set here, so it stays null until assigned and its element or key
            // is handled as null by both serializers.
            this.PackageDisplayName = string.Empty;
            this.PackageState = string.Empty;
            this.PackageRebootType = string.Empty;
            this.PackageVersion = string.Empty;
            this.PackageType = string.Empty;
            this.DiskSpaceRequired = string.Empty;
            this.PackageVendor = string.Empty;
            // ReadmeUrl is also left unset and stays null until assigned.
            this.PackageReleaseDate = string.Empty;
            // Type is a separate member from PackageType, with its own JSON key "type" and XML
            // element "Type". Each must be filled on its own.
            this.Type = string.Empty;
            this.PackageSeverity = string.Empty;
            this.InstallDate = string.Empty;
            this.PackageSize = string.Empty;
        }
    }
}
