/*
 * Reports whether the last update run for the requesting client downloaded anything. It reads the
 * shared AnyUpdate flag, which UpdateManager sets and the folder query resets. The flag goes back
 * wrapped in a CheckStatusResult serialized to JSON.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    public class StatusManagerCommand
    {

        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                var any = false;
                // A null or invalid client id and a client with no recorded run both report false.
                if (clientId != null && UpdateManager.AnyUpdate.TryGetValue(clientId, out var anyUpdate))
                {
                    any = anyUpdate;
                }

                return new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new CheckStatusResult<bool>(any).ToJson()
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"CheckStatusCommand, error: {e.Message}");
                // Errors still carry a JSON payload, holding false, so callers can parse the
                // result the same way as on success.
                return new Response()
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed",
                    Payload = new CheckStatusResult<bool>(false).ToJson()
                };
            }
        }
    }
}
