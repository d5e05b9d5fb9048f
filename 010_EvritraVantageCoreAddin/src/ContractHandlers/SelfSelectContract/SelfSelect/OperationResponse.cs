#region using
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

#endregion

namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    /// <summary>
    /// Commands result
    /// </summary>
    public class OperationResponse : Serialization<OperationResponse>
    {
        /// <summary>
        /// Gets or sets command execution result
        /// </summary>
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}
