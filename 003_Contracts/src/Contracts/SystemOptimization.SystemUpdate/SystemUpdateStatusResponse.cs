/*
 * Describes update status and progress for JSON or XML. Status, trigger, plugin version and the
 * reboot flag are root attributes, while the status code, progress sections, task list and check
 * result are child elements. The four progress classes below are separate sections that hold every
 * value as a string defaulting to empty.
 */
using Evritra.VantageService.Utilities;
using System.Xml.Serialization;
using static Tvsu.Util.MetricEventFactory.Constants;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// response info.
    /// </summary>
    [XmlRoot(ElementName = "SystemUpdateStatusResponse", Namespace = null)]
    public sealed class SystemUpdateStatusResponse : SerializeUtil.Serialization<SystemUpdateStatusResponse>
    {

        /// <summary>
        /// status is written as an XML attribute, while StatusCode below is a child element; the
        /// constructor starts both empty.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status")]
        [XmlAttribute(AttributeName = "status")]
        public string status { get; set; }

        [Newtonsoft.Json.JsonProperty("trigger")]
        [XmlAttribute(AttributeName = "trigger")]
        public Trigger trigger { get; set; }

        [Newtonsoft.Json.JsonProperty("pluginVersion")]
        [XmlAttribute(AttributeName = "pluginVersion")]
        public string pluginVersion { get; set; }

        [Newtonsoft.Json.JsonProperty("statusCode")]
        [XmlElement(ElementName = "StatusCode")]
        public string StatusCode { get; set; }

        /// <summary>
        /// The constructor does not create the progress sections, so each stays null, and is left
        /// out of the XML, until assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("detectInstallProgress")]
        [XmlElement(ElementName = "DetectInstallProgress")]
        public DetectInstallProgress detectInstallProgress { get; set; }

        [Newtonsoft.Json.JsonProperty("searchProgress")]
        [XmlElement(ElementName = "SearchProgress")]
        public SearchProgress searchprogress { get; set; }

        [Newtonsoft.Json.JsonProperty("downloadProgress")]
        [XmlElement(ElementName = "DownloadProgress")]
        public DownloadProgress downloadprogress { get; set; }

        [Newtonsoft.Json.JsonProperty("installProgress")]
        [XmlElement(ElementName = "InstallProgress")]
        public InstallProgress installprogress { get; set; }

        /// <summary>
        /// Serializes as an UpdateTaskList wrapper element holding one PackageItem element per
        /// array entry; a null array writes no wrapper.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("updateTaskList")]
        [XmlArray("UpdateTaskList")]
        [XmlArrayItem("PackageItem")]
        public PackageItem[] itemlist { get; set; }

        [Newtonsoft.Json.JsonProperty("checkForUpdatesResult")]
        [XmlElement(ElementName = "CheckForUpdatesResult")]
        public CheckForUpdatesResult checkforupdatesresult { get; set; }

        //for: SPEC#5511#5.3.19.1 UNS:RebootRequired 
        [Newtonsoft.Json.JsonProperty("rebootNeeded")]
        [XmlAttribute(AttributeName = "RebootNeeded")]
        public bool RebootNeeded { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="SystemUpdateStatusResponse"/> class.  
        /// </summary> 
        public SystemUpdateStatusResponse()
        {
            // Only the scalar fields get defaults here; the progress sections, task list and check
            // result stay null.
            status = string.Empty;
            trigger = Trigger.NONE;
            pluginVersion = string.Empty;
            StatusCode = string.Empty;
            RebootNeeded = false;
        }
    }

    /// <summary>
    /// Holds the percentage as text; nothing here parses it or checks its range.
    /// </summary>
    public sealed class DetectInstallProgress
    {
        /// <summary>
        /// The element name ProgressinPercentage is the same in all four sections, so XML readers
        /// tell them apart by the parent element.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="DetectInstallProgress"/> class.  
        /// </summary> 
        public DetectInstallProgress()
        {
            // Starting empty rather than null means a serialized section always contains this
            // element, even before any progress is known.
            ProgressinPercentage = string.Empty;
        }
    }

    /// <summary>
    /// Search section that pairs the current step with its percentage; both start empty.
    /// </summary>
    public sealed class SearchProgress
    {
        [Newtonsoft.Json.JsonProperty("currentStep")]
        [XmlElement(ElementName = "CurrentStep")]
        public string CurrentStep { get; set; }

        [Newtonsoft.Json.JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="SearchProgress"/> class.  
        /// </summary> 
        public SearchProgress()
        {
            CurrentStep = string.Empty;
            ProgressinPercentage = string.Empty;
        }
    }

    /// <summary>
    /// Download section in which sizes, percentage and pending count are all strings, so units and
    /// number format are left to whoever fills and reads them.
    /// </summary>
    public sealed class DownloadProgress
    {
        [Newtonsoft.Json.JsonProperty("downloadedSize")]
        [XmlElement(ElementName = "DownloadedSize")]
        public string DownloadedSize { get; set; }

        [Newtonsoft.Json.JsonProperty("totalSize")]
        [XmlElement(ElementName = "TotalSize")]
        public string TotalSize { get; set; }

        [Newtonsoft.Json.JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }

        [Newtonsoft.Json.JsonProperty("pendingDownloadPackagesNumber")]
        [XmlElement(ElementName = "PendingDownloadPackagesNumber")]
        public string PendingDownloadPackagesNumber { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="DownloadProgress"/> class.  
        /// </summary> 
        public DownloadProgress()
        {
            DownloadedSize = string.Empty;
            TotalSize = string.Empty;
            ProgressinPercentage = string.Empty;
            PendingDownloadPackagesNumber = string.Empty;
        }
    }

    /// <summary>
    /// Install section whose package ID, installed and pending counts and percentage are all
    /// strings that start empty.
    /// </summary>
    public sealed class InstallProgress
    {
        [Newtonsoft.Json.JsonProperty("currentlyInstallPackageID")]
        [XmlElement(ElementName = "CurrentlyInstallPackageID")]
        public string CurrentlyInstallPackageID { get; set; }

        [Newtonsoft.Json.JsonProperty("installedpackagesNumber")]
        [XmlElement(ElementName = "InstalledpackagesNumber")]
        public string InstalledpackagesNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("pendingInstallPackagesNumber")]
        [XmlElement(ElementName = "PendingInstallPackagesNumber")]
        public string PendingInstallPackagesNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="InstallProgress"/> class.  
        /// </summary> 
        public InstallProgress()
        {
            CurrentlyInstallPackageID = string.Empty;
            InstalledpackagesNumber = string.Empty;
            PendingInstallPackagesNumber = string.Empty;
            ProgressinPercentage = string.Empty;
        }

    }
}
