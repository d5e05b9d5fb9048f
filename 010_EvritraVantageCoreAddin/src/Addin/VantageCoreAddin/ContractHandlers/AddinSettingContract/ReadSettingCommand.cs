/*
 * Reads one setting and returns it in the same shape it was requested. The payload is parsed into
 * a LocalSetting, its Value is filled from LocalSettingsDb.ReadSetting, and the whole object is
 * serialized back. The caller therefore receives the identifying fields together with the value.
 * Failures are logged and reported as error 498.
 */
using System;
using System.Linq;
using Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.AddinSettingContract
{
    /// <summary>
    /// Reads a single row from the sqlite database
    /// Request: {"PackageFullName":"","Namespace":"","Name":""}
    /// Response: {"Responses":"value"}
    /// </summary>
    public class ReadSettingCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var ret = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                var request = Serialization<LocalSetting>.FromJson(payload);

                var value = LocalSettingsDb.ReadSetting(request);
                // This overwrites any Value the caller sent, so the response reflects only what
                // the database returned.
                request.Value = value;

                ret.Payload = request.ToJson();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                ret.ErrorCode = 498;
                ret.ErrorDesc = $"ReadSettingCommand exception:{ex.Message}";
            }

            return ret;
        }
    }
}
