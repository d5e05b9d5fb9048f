/*
 * One supported client from the SupportedClients cloud setting: Filter gates scheduled updates,
 * and the package family name, addin name or uninstall keys locate its install folder.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json.Linq;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class ClientInfo : Serialization<ClientInfo>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FetchServer { get; set; }
        public JObject Filter { get; set; }
        public string PackageFamilyName { get; set; }
        public string[] UninstallKeys { get; set; }
        public string AddinName { get; set; }
    }

}
