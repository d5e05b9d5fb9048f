/*
 * Serves a contract request by returning the WLAN adapter list from WlanInfoMonitor.GetWlanBssList
 * as JSON, ignoring the payload and progress callback.
 */
using System;
using System.Collections.Generic;
using Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract.Config;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.WlanInfoContract
{
    class WlanInfoCommand
    {
        public static Response GetWlanBssListHandle(string payload, Action<Response> progressCallback)
        {
            var resp = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };

            try
            {
                resp.Payload = SerializeUtil.ToJson<List<WlanAdapter>>(WlanInfoMonitor.GetWlanBssList());
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                // Any exception yields error code 498 with the exception message and no payload.
                resp.ErrorCode = 498;
                resp.ErrorDesc = $"GetWlanBssList exception:{e.Message}";
            }

            return resp;
        }
    }
}
