/*
 * A scheduler settings record with the XML root SchedulerInfo. It holds notify options, a run
 * time, a run day, the scheduler's ability and a search mode, all as strings. Unlike most messages
 * here, it has no Serialization base class. Any conversion to JSON or XML must therefore be done
 * with a serializer directly, guided by the attributes on each property.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot(ElementName = "SchedulerInfo", Namespace = null)]
    public sealed class SchedulerInfo
    {

        /// <summary>
        /// The backing fields have no initializers, so each property is null until set, and
        /// XmlSerializer then leaves out its element.
        /// </summary>
        private string notifyOptions;

        private string runAt;

        private string runOn;

        private string schedulerAbility;

        private string searchMode;

        /// <summary>
        /// Each accessor only reads or writes its backing field, so any string is accepted,
        /// including null or a value in an unexpected format.
        /// </summary>
        [JsonProperty("notifyOptions")]
        [XmlElement(ElementName = "NotifyOptions")]
        public string NotifyOptions
        {
            get
            {
                return this.notifyOptions;
            }
            set
            {
                this.notifyOptions = value;
            }
        }

        /// <summary>
        /// RunAt and RunOn are free-form strings; this type checks neither a time nor a day format.
        /// </summary>
        [JsonProperty("runAt")]
        [XmlElement(ElementName = "RunAt")]
        public string RunAt
        {
            get
            {
                return this.runAt;
            }
            set
            {
                this.runAt = value;
            }
        }

        [JsonProperty("runOn")]
        [XmlElement(ElementName = "RunOn")]
        public string RunOn
        {
            get
            {
                return this.runOn;
            }
            set
            {
                this.runOn = value;
            }
        }

        [JsonProperty("schedulerAbility")]
        [XmlElement(ElementName = "SchedulerAbility")]
        public string SchedulerAbility
        {
            get
            {
                return this.schedulerAbility;
            }
            set
            {
                this.schedulerAbility = value;
            }
        }

        [JsonProperty("searchMode")]
        [XmlElement(ElementName = "SearchMode")]
        public string SearchMode
        {
            get
            {
                return this.searchMode;
            }
            set
            {
                this.searchMode = value;
            }
        }
    }
}
