/*
 * Sends ScheduleItem name/value pairs plus the calling application's name. The list uses the same
 * wire names as ScheduleResponse: JSON scheduleList, and XML Item elements inside ScheduleList.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SetScheduleRequest", Namespace = null)]
    public sealed class SetScheduleRequest : Serialization<SetScheduleRequest>
    {
        [JsonProperty("scheduleList")]
        [XmlArray("ScheduleList")]
        [XmlArrayItem("Item")]
        public ScheduleItem[] ScheduleleItem { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}
