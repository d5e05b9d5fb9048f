/*
 * Extension methods that turn a parsed WebAppConfig into component choices. GetValidSubscription
 * filters deploy zones and apps by their own filters and an optional group filter, groups the
 * surviving apps by name, and hands them to a ComponentsSelector keyed by clientId.
 * GetAllSubscriptions ignores filters and maps every app to its parsed version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public static class WebAppConfigExtensions
    {
        public static List<AppComponent> GetValidSubscription(this WebAppConfig config, string clientId, Func<AppGroup, bool> groupFilter)
        {
            var newSubscriptions = new Dictionary<string, Stack<AppComponent>>();
            try
            {
                if (config?.Subscriptions == null)
                {
                    return new List<AppComponent>();
                }
                foreach (var updateSubscription in config.Subscriptions)
                {
                    if (updateSubscription.Applicable())
                    {
                        if (updateSubscription.AppGroup?.Apps != null)
                        {
                            // A null groupFilter accepts every group.
                            if (groupFilter == null || groupFilter(updateSubscription.AppGroup))
                            {
                                // Clearing here means only the apps of the last qualifying zone
                                // are kept; apps from earlier zones are discarded.
                                newSubscriptions.Clear();
                                foreach (var component in updateSubscription.AppGroup.Apps.Where(app => app.Applicable()))
                                {
                                    if (!newSubscriptions.TryGetValue(component.Name, out Stack<AppComponent> lastComponentStack))
                                    {
                                        newSubscriptions[component.Name] = new Stack<AppComponent>();
                                    }
                                    // Apps are pushed in listed order, so ComponentsSelector pops
                                    // the last-listed app of each name first.
                                    newSubscriptions[component.Name].Push(component);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, whatever was gathered still goes to selection; only a null
                // config or subscription list returns early with an empty list, which also skips
                // the cache write.
                LogUtil.Logger.Error("Exception while GetValidSubscription. ErrMsg: " + ex.Message);
            }
            var selector = new ComponentsSelector(clientId);
            return selector.Select(newSubscriptions);
        }

        public static Dictionary<string, Version> GetAllSubscriptions(this WebAppConfig config)
        {
            var subscriptions = new Dictionary<string, Version>();
            try
            {
                if (config?.Subscriptions == null)
                {
                    // A missing subscription list returns null here, not an empty collection.
                    return null;
                }

                foreach (var updateSubscription in config.Subscriptions)
                {
                    if (updateSubscription.AppGroup?.Apps != null)
                    {
                        foreach (var component in updateSubscription.AppGroup.Apps)
                        {
                            // The key is FileName, an underscore and Hash; a later app with the
                            // same key overwrites the earlier version.
                            subscriptions[component.FileName + "_" + component.Hash] = AppComponent.ExtractVersionFromString(component.Version);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetValidSubscription. ErrMsg: " + ex.Message);
            }

            return subscriptions;
        }
    }
}
