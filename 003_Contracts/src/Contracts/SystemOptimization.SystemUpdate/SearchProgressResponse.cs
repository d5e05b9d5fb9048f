/*
 * A search-phase progress report that holds only the current step as a string. It starts empty
 * rather than null, so XML always writes CurrentStep.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SearchProgressResponse", Namespace = null)]
    public sealed class SearchProgressResponse : Serialization<SearchProgressResponse>
    {
        [JsonProperty("currentStep")]
        [XmlElement("CurrentStep")]
        public string CurrentStep { get; set; }

        public SearchProgressResponse()
        {
            CurrentStep = string.Empty;
        }
    }
}
