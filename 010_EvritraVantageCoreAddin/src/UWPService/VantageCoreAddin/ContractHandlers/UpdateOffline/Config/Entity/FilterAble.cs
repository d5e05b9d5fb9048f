/*
 * Base for config entries that carry an optional JSON logic filter deciding whether they apply to
 * this device. The filter text lives in Filter and is exposed to JSON as a parsed token and to XML
 * as a CDATA element, so both formats fill the same string. Applicable evaluates it with a shared
 * LogicProcessor against DefaultFilterData.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class FilterAble
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();

        private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();

        [JsonIgnore]
        [XmlIgnore]
        public string Filter
        {
            get;
            set;
        }

        [JsonProperty("Filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            // Parsed on every read; blank text serializes as null, and text that is not valid JSON
            // makes JToken.Parse throw.
            get
            {
                if (string.IsNullOrWhiteSpace(Filter))
                {
                    return null;
                }
                return JToken.Parse(Filter);
            }
            set
            {
                // Stored as indented JSON text, so the filter may be reformatted after a round
                // trip.
                Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
            }
        }

        [JsonIgnore]
        [XmlElement("Filter")]
        public XmlCDataSection FilterXmlCData
        {
            get
            {
                if (Filter != null)
                {
                    return new XmlDocument().CreateCDataSection(Filter);
                }
                return null;
            }
            set
            {
                Filter = value?.Value;
            }
        }

        public static bool EvaluateFilter(string filter)
        {
            // No filter means the entry applies; an unparsable filter or an evaluation error is
            // logged and means it does not apply.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to evaluate filter:" + filter + ", exception:" + ex.Message);
                return false;
            }
        }

        public bool Applicable(string extraFilter = null)
        {
            // Both filters must pass, and the extra filter is not evaluated if the entry's own
            // filter fails.
            return EvaluateFilter(Filter) && EvaluateFilter(extraFilter);
        }
    }
}
