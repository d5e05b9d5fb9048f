/*
 * JSON payload naming a running shell by its app id and brand, both plain strings that stay null
 * when absent.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.PayloadTypes.CommonShell
{
    public sealed class RunningShellInfo : Serialization<RunningShellInfo>
    {
        [JsonProperty("appId")]
        public string AppId
        {
            get;
            set;
        }

        [JsonProperty("brand")]
        public string Brand
        {
            get;
            set;
        }
    }
}
