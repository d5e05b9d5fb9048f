/*
 * Requests update status and serializes to JSON or XML; in XML, reportProgress and lang become
 * attributes of the SystemUpdateStatusRequest root while AppName is a child element.
 */
using Evritra.VantageService.Utilities;
using System.Xml.Serialization;


namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// request info.
    /// </summary>
    [XmlRoot(ElementName = "SystemUpdateStatusRequest", Namespace = null)]
    public sealed class SystemUpdateStatusRequest : SerializeUtil.Serialization<SystemUpdateStatusRequest>
    {

        /// <summary>
        /// No constructor defaults are set, so all three properties are null on a new instance and
        /// are left out of the XML until assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("reportProgress")]
        [XmlAttribute(AttributeName = "reportProgress")]
        public string reportProgress { get; set; }

        [Newtonsoft.Json.JsonProperty("lang")]
        [XmlAttribute(AttributeName = "lang")]
        public string lang { get; set; }

        [Newtonsoft.Json.JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>  
        /// Initializes a new instance of the <see cref="SystemUpdateStatusRequest"/> class.  
        /// </summary> 
        public SystemUpdateStatusRequest()
        {
        }
    }
}
