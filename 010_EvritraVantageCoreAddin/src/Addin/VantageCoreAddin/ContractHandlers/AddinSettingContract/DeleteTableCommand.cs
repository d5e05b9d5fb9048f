/*
 * Clears every row of the settings table that the parsed LocalSetting selects, by passing it to
 * LocalSettingsDb.DeleteTable. The Response begins as a success. Any throw from parsing or from
 * the delete is logged and turns the Response into error 498.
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
    /// Deletes all rows in a sqlite table
    /// Request: {"PackageFullName":"","Namespace":"","Name":""}
    /// Response: {"Responses":""}
    /// </summary>
    public class DeleteTableCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var ret = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                var request = Serialization<LocalSetting>.FromJson(payload);

                LocalSettingsDb.DeleteTable(request);
                // Payload is the literal string "true" whenever DeleteTable returns normally,
                // because no result from that call is used.
                ret.Payload = "true";
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                ret.ErrorCode = 498;
                ret.ErrorDesc = $"DeleteTable exception:{ex.Message}";
            }

            return ret;
        }
    }
}
