/*
 * Handles a registry-change subscribe request. The JSON payload is parsed into key subscriptions,
 * and each one is registered with the monitor manager obtained for its key path and registry view.
 * Processing stops at the first failure, which is logged and returned as error code -1.
 * Subscriptions made before that failure stay in place.
 */
using Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract.Service;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegEventContract
{
    public class SubscribeCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            RegistryChangeEventSubArgs e = Serialization<RegistryChangeEventSubArgs>.FromJson(payload);
            // A payload that parses to null, or that has no key list, goes straight to the success
            // response.
            if (e?.Keys != null)
            {
                foreach (RegistryChangeSubscription subscription in e.Keys)
                {
                    try
                    {
                        RegMonitorManager.GetInstance(subscription.KeyPath, subscription.Is32BitView).Subscribe(subscription.ValueName ?? string.Empty);
                        LogUtil.Logger.Info(subscription.KeyPath + " is added to monitor.");
                    }
                    catch (Exception exp)
                    {
                        var str = "Try monitor " + subscription.KeyPath + " error: " + exp.Message;
                        LogUtil.Logger.Error(str);

                        return new Response { ErrorDesc = str, ErrorCode = -1 };
                    }
                }
            }

            return new Response { ErrorDesc = "Handle subscribe reg change event complete." };
        }
    }
}
