/*
 * A request with the XML root CriticalUpdateRequest that names a retrieval method, a language and
 * the calling application.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "CriticalUpdateRequest", Namespace = null)]
    public sealed class CriticalUpdateRequest : Serialization<CriticalUpdateRequest>
    {
        [JsonProperty("retrievalMethod")]
        [XmlElement("RetrievalMethod")]
        public string RetrievalMethod { get; set; }

        [JsonProperty("language")]
        [XmlElement(ElementName = "Language")]
        public string Language { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }

        /// <summary>
        /// RetrievalMethod and Language start empty. AppName has no default and stays null unless
        /// set.
        /// </summary>
        public CriticalUpdateRequest()
        {
            RetrievalMethod = string.Empty;
            Language = string.Empty;
        }
    }
}
