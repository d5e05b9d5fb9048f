/*
 * Handles a registry-change unsubscribe request and mirrors the subscribe handler. Each key
 * subscription in the JSON payload is removed from the monitor manager obtained for its key path
 * and registry view, and a null value name is passed as an empty string. The first failure is
 * logged and returned as error code -1, so keys listed after it are not processed, while earlier
 * removals stand.
 */
using Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract
{
    public class UnSubscribeCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            RegistryChangeEventSubArgs e = Serialization<RegistryChangeEventSubArgs>.FromJson(payload);
            if (e?.Keys != null && e.Keys.Length > 0)
            {
                foreach (RegistryChangeSubscription key in e.Keys)
                {
                    try
                    {
                        RegMonitorManager.GetInstance(key.KeyPath, key.Is32BitView).Unsubscribe(key.ValueName ?? string.Empty);
                        LogUtil.Logger.Info(key.KeyPath + " is removed from monitor.");
                    }
                    catch (Exception exp)
                    {
                        var str = "Try unsubscribe " + key.KeyPath + " error: " + exp.Message;
                        LogUtil.Logger.Error(str);

                        return new Response { ErrorDesc = str, ErrorCode = -1 };
                    }
                }
            }

            return new Response { ErrorDesc = "Handle unsubscribe reg change event complete" };
        }
    }
}
