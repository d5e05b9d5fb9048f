using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.CustomEvents.SuperResolutionStatusChangedEvent
{
    public class SuperResolutionStatusChangedEventArgs : Serialization<SuperResolutionStatusChangedEventArgs>
    {
        /// <summary>
        /// Holds the raw GetStatus value, so a failed WMI query arrives as a negative number such
        /// as -255.
        /// </summary>
        [JsonProperty("FirmwareStatus")]
        /// <summary>
        /// The progress status：0 for BIOS is not ready, 1 for BIOS&EC is both ready
        /// </summary>
        public int FirmwareStatus { get; set; }
    }
}
