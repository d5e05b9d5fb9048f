/*
 * Stores one setting. The payload, including its Value, is parsed into a LocalSetting and passed
 * to LocalSettingsDb.WriteSetting, whose boolean result becomes the response payload. Exceptions
 * are logged and reported as error 498 instead.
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
    /// Writes single setting to sqlite database
    /// Request: {"PackageFullName":"","Namespace":"","Name":"", "Value":for example "{"id":"someid","result":true}"}
    /// Response: {"Responses":"true/false"}
    /// </summary>
    public class WriteSettingCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var ret = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                var request = Serialization<LocalSetting>.FromJson(payload);
                var success = LocalSettingsDb.WriteSetting(request);
                // bool.ToString gives "True" or "False", so the result is lowercased to "true" or
                // "false". A false result still carries ErrorCode 0, so callers must check the
                // payload as well as the code.
                ret.Payload =  success.ToString().ToLowerInvariant();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                ret.ErrorCode = 498;
                ret.ErrorDesc = $"WriteSettingCommand exception:{ex.Message}";
            }

            return ret;
        }
    }
}
