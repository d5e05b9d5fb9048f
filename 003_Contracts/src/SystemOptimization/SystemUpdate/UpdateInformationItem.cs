namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    using Newtonsoft.Json;
    using System;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// One available update as the add-in reports it
    /// </summary>
    public sealed class UpdateInformation
    {
        /// <summary>
        /// Gets or sets package ID
        /// </summary>
        [JsonProperty("packageID")]
        [XmlElement(ElementName = "PackageID")]
        public string PackageID { get; set; }

        /// <summary>
        /// Gets or sets the IDs of the package's co-requisites, comma separated
        /// </summary>
        [JsonProperty("coreqPackageID")]
        [XmlElement(ElementName = "CoreqPackageID")]
        public string CoreqPackageID { get; set; }

        /// <summary>
        /// Gets or sets package name
        /// </summary>
        [JsonProperty("packageName")]
        [XmlElement(ElementName = "PackageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets package title
        /// </summary>
        [JsonProperty("packageDesc")]
        [XmlElement(ElementName = "PackageDesc")]
        public string PackageDesc { get; set; }

        /// <summary>
        /// Gets or sets package version
        /// </summary>
        [JsonProperty("packageVersion")]
        [XmlElement(ElementName = "PackageVersion")]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets or sets version installed now
        /// </summary>
        [JsonProperty("currentInstalledVersion")]
        [XmlElement(ElementName = "CurrentInstalledVersion")]
        public string CurrentInstalledVersion { get; set; }

        /// <summary>
        /// Gets or sets release date, yyyy-MM-dd
        /// </summary>
        [JsonProperty("packageReleaseDate")]
        [XmlElement(ElementName = "PackageReleaseDate")]
        public string PackageReleaseDate { get; set; }

        /// <summary>
        /// Gets or sets package vendor
        /// </summary>
        [JsonProperty("packageVendor")]
        [XmlElement(ElementName = "PackageVendor")]
        public string PackageVendor { get; set; }

        /// <summary>
        /// Gets or sets package type
        /// </summary>
        [JsonProperty("packageType")]
        [XmlElement(ElementName = "PackageType")]
        public string PackageType { get; set; }

        /// <summary>
        /// Gets or sets package severity
        /// </summary>
        [JsonProperty("packageSeverity")]
        [XmlElement(ElementName = "PackageSeverity")]
        public string PackageSeverity { get; set; }

        /// <summary>
        /// Gets or sets reboot type
        /// </summary>
        [JsonProperty("packageRebootType")]
        [XmlElement(ElementName = "PackageRebootType")]
        public string PackageRebootType { get; set; }

        /// <summary>
        /// Gets or sets download size in bytes
        /// </summary>
        [JsonProperty("packageSize")]
        [XmlElement(ElementName = "PackageSize")]
        public string PackageSize { get; set; }

        /// <summary>
        /// Gets or sets disk space needed in bytes
        /// </summary>
        [JsonProperty("diskSpaceRequired")]
        [XmlElement(ElementName = "DiskSpaceRequired")]
        public string DiskSpaceRequired { get; set; }

        /// <summary>
        /// Gets or sets package summary
        /// </summary>
        [JsonProperty("packageTips")]
        [XmlElement(ElementName = "PackageTips")]
        public string PackageTips { get; set; }

        /// <summary>
        /// Gets or sets readme address
        /// </summary>
        [JsonProperty("readmeUrl")]
        [XmlElement(ElementName = "ReadmeUrl")]
        public string ReadmeUrl { get; set; }

        /// <summary>
        /// Gets or sets license address
        /// </summary>
        [JsonProperty("licenseUrl")]
        [XmlElement(ElementName = "LicenseUrl")]
        public string LicenseUrl { get; set; }

        /// <summary>
        /// Gets or sets SHA-256 of the package descriptor
        /// </summary>
        [JsonProperty("crc")]
        [XmlElement(ElementName = "Crc")]
        public string Crc { get; set; }

        /// <summary>
        /// Gets or sets local path of the package descriptor
        /// </summary>
        [JsonProperty("packageDescPath")]
        [XmlElement(ElementName = "PackageDescPath")]
        public string PackageDescPath { get; set; }

        /// <summary>
        /// Gets or sets package category
        /// </summary>
        [JsonProperty("category")]
        [XmlElement(ElementName = "Category")]
        public string Category { get; set; }
    
        /// <summary>
        /// Whether an automatic update run asked for this update: its package ID is among those included (when the
        /// request names any) and not among those excluded, and its reboot type and package type (by their values) are
        /// among the requested ones (when the request names any)
        /// </summary>
        public bool IsRequestedPackage(AutoUpdateRequest request)
        {
            if (request == null)
            {
                return true;
            }
            if (request.Include?.Length > 0 && !request.Include.Contains(PackageID, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            if (request.Exclude?.Length > 0 && request.Exclude.Contains(PackageID, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            Telrevex.XmlPackageProcessor.RebootType rebootType;
            if (request.RebootType?.Length > 0 &&
                !(Enum.TryParse(PackageRebootType, out rebootType) && request.RebootType.Contains((int)rebootType)))
            {
                return false;
            }
            Telrevex.XmlPackageProcessor.PackageType packageType;
            if (request.PackageType?.Length > 0 &&
                !(Enum.TryParse(PackageType, out packageType) && request.PackageType.Contains((int)packageType)))
            {
                return false;
            }
            return true;
        }
    }
}
