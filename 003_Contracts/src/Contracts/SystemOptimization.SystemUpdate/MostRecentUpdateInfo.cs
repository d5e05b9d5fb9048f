/*
 * Holds the latest update details as a list of name/value MostRecentUpdateItem pairs. XML writes
 * them as Item elements inside MostRecentUpdateList, and the list stays null unless assigned.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "MostRecentUpdateInfo", Namespace = null)]
    public sealed class MostRecentUpdateInfo : Serialization<MostRecentUpdateInfo>
    {
        [JsonProperty("mostRecentUpdateList")]
        [XmlArray("MostRecentUpdateList")]
        [XmlArrayItem("Item")]
        public MostRecentUpdateItem[] MostRecentUpdateList { get; set; }

    }
}
