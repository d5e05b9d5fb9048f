/*
 * Reads every setting of one table. The payload is parsed into a LocalSetting, and
 * LocalSettingsDb.ReadAllSettings returns the stored entries. The entries are wrapped in the
 * contract's LocalSettings type and serialized as the response payload. Any exception is logged
 * and reported as error 498.
 */
using System;
using Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract
{
    /// <summary>
    /// Reads all rows of a sqlite table
    /// Request: {"PackageFullName":"","Namespace":"","Name":""}
    /// Response: {"Responses":{"name1:value1","name2:value2"}}
    /// </summary>
    public class ReadAllSettingsCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var ret = new Response { ErrorCode = 0, ErrorDesc = "Succeed"};
            try
            {
                var request = Serialization<LocalSetting>.FromJson(payload);
                var settings = LocalSettingsDb.ReadAllSettings(request);
                // The fully qualified name is needed because, inside this namespace, the plain
                // name LocalSettings resolves to the imported LocalSettings namespace rather than
                // to this contract class.
                var localSetting = new Evritra.VantageService.Utilities.Contract.LocalConfig.LocalSettings
                {
                    AllSettings = settings,
                };
                
                // The entries travel as the AllSettings member of a JSON object, not as a bare
                // list.
                ret.Payload = localSetting.ToJson();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                ret.ErrorCode = 498;
                ret.ErrorDesc = $"ReadAllSettingsCommand exception:{ex.Message}";
            }

            return ret;
        }
    }
}
