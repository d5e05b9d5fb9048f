/*
 * Runs scheduled web app updates. Trigger reads the SupportedClients list from cloud settings and
 * keeps the clients whose Filter evaluates true. For each of them it uses the stored launch and
 * update times to decide whether to update the level-0 app groups. Each client is handled in its
 * own try block, so one failure does not stop the rest.
 */
using System;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class UpdateScheduler
    {
        public static void Trigger()
        {
            var clientSettings = GetClientsCloudSettings();
            if (clientSettings != null)
            {
                foreach (var clientInfo in clientSettings)
                {
                    try
                    {
                        // The filter JObject is turned back into JSON for
                        // FilterAble.EvaluateFilter.
                        if (FilterAble.EvaluateFilter(clientInfo.Filter.ToJson()))
                        {
                            // Lowercasing here makes the TimeSettings keys and the
                            // OfflineFolderHelper lookups use the same form of the id.
                            TriggerUpdate(clientInfo.Id.ToLowerInvariant());
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error("Exception while checking app installation. ErrMsg: " + e.Message);
                    }
                }
            }
        }

        public static ClientInfo[] GetClientsCloudSettings()
        {
            try
            {
                // A missing key or invalid JSON gives null, which Trigger treats as no clients.
                if (AddinEnvironment.CloudSettings.TryGetValue("SupportedClients", out string supportedClientsJson))
                {
                    return JsonConvert.DeserializeObject<ClientInfo[]>(supportedClientsJson);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            return null;
        }

        private static void TriggerUpdate(string clientId)
        {
            try
            {
                var lastLaunchTime = TimeSettings.ReadLastLaunchTime(clientId);
                var lastUpdateTime = TimeSettings.ReadLastUpdateTime(clientId);

                var currentTime = DateTime.Now;

                // An update runs when the client was launched within the last 7 days or last
                // updated at least 60 days ago. Launched 10 days ago and updated 30 days ago
                // skips; never launched and never updated (both MinValue) updates.
                if (currentTime <= lastLaunchTime.AddDays(7) || currentTime >= lastUpdateTime.AddDays(60))
                {
                    // Only app groups whose Level is 0 take part in the update.
                    UpdateManager.PerformWebAppUpdate(clientId, appGroup => appGroup.Level == 0);

                    LogUtil.Logger.Info("Update by Schedule task trigger.");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while TriggerScheduleCheck. ErrMsg: " + e.Message);
            }
        }
    }
}
