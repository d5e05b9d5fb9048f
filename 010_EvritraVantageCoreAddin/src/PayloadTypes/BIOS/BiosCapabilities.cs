/*
 * JSON flags reporting which BIOS features are available, one bool per feature, so any key missing
 * from a payload reads as false.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.BIOS
{
    public sealed class BiosCapabilities : Serialization<BiosCapabilities>
    {
        [JsonProperty("secureWipe")]
        public bool SecureWipe
        {
            get;
            set;
        }

        [JsonProperty("setupUtility")]
        public bool SetupUtility
        {
            get;
            set;
        }

        [JsonProperty("interruptMenu")]
        public bool InterruptMenu
        {
            get;
            set;
        }

        [JsonProperty("biosAssistant")]
        public bool BiosAssistant
        {
            get;
            set;
        }

        [JsonProperty("logoDIY")]
        public bool LogoDIY
        {
            get;
            set;
        }
    }
}
