/*
 * Returns a status string and a list of ScheduleItem name/value pairs.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "ScheduleResponse", Namespace = null)]
    public sealed class ScheduleResponse : Serialization<ScheduleResponse>
    {
        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }

        /// <summary>
        /// The wire names come from the attributes: JSON uses scheduleList, and XML uses Item
        /// elements inside ScheduleList. The array stays null unless assigned, because the
        /// constructor sets only Status.
        /// </summary>
        [JsonProperty("scheduleList")]
        [XmlArray("ScheduleList")]
        [XmlArrayItem("Item")]
        public ScheduleItem[] ScheduleleItem { get; set; }

        public ScheduleResponse()
        {
            Status = string.Empty;
        }

    }
}
