/*
 * Keeps one shared in-memory copy of the self-select configuration, backed by the current user's
 * add-in setting as indented JSON and mirrored into registry values. Reads and updates run under
 * one lock inside an ImpersonateHelper scope. An update first loads the cache if needed, fills
 * missing fields from it, and persists only when the merged JSON differs. Successful reads and
 * updates then fire a SelfSelectChanged event unless the resulting configuration is null.
 */
#region using

using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

#endregion

namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    /// <summary>
    /// Provide self select configuration agent functions.
    /// </summary>
    public class SelfSelectAgent
    {
        /// <summary>
        /// The unique <see cref="SelfSelectAgent"/> instance.
        /// </summary>
        private static readonly SelfSelectAgent Instance = new SelfSelectAgent();

        /// <summary>
        /// The cached configuration.
        /// </summary>
        private SelfSelectConfig _cachedConfig;

        /// <summary>
        /// The lock object.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// The registry helper.
        /// </summary>
        private readonly IRegistryQuery _registryHelper = new RegistryHelper();

        /// <summary>
        /// Initializes a new instance of the <see cref="SelfSelectAgent"/> class.
        /// </summary>
        private SelfSelectAgent()
        {
        }

        /// <summary>
        /// Get unique instance of <see cref="SelfSelectAgent"/>
        /// </summary>
        /// <returns><see cref="SelfSelectAgent"/></returns>
        public static SelfSelectAgent GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Update configuration
        /// </summary>
        /// <param name="configToUpdate"><see cref="SelfSelectConfig"/> contains configuration to updated</param>
        /// <returns>
        /// true, if successfully, otherwise false.
        /// </returns>
        public bool UpdateConfig(SelfSelectConfig configToUpdate)
        {
            try
            {
                // GetConfig takes this same lock again on the same thread, and C# monitors are
                // re-entrant, so the nested call does not block.
                lock (_locker)
                {
                    if (_cachedConfig == null)
                    {
                        GetConfig();
                    }

                    using (new ImpersonateHelper())
                    {
                        var mergedConfig = GetMergedConfig(configToUpdate, _cachedConfig);
                        // The merged and cached configs are compared as indented JSON text. A
                        // request that changes nothing skips the setting and registry writes, but
                        // it still fires the change event and returns true.
                        if (mergedConfig.ToIntentedJson() != _cachedConfig?.ToIntentedJson())
                        {
                            // The setting is written before the registry mirror.
                            // SaveConfigToRegistry logs its own failures, so a registry error
                            // still lets the cache update. A setting-write error skips the cache
                            // update and makes the method return false.
                            AddinSetting.CurrentUser.Write("SelfSelectConfig", mergedConfig.ToIntentedJson());
                            SaveConfigToRegistry(mergedConfig);
                            _cachedConfig = mergedConfig;
                        }

                        FireSelfSelectChangeEvent(_cachedConfig);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while UpdateConfig, " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Get self select config.
        /// </summary>
        /// <returns>
        /// <see cref="SelfSelectConfig"/> contains self select config.
        /// </returns>
        public SelfSelectConfig GetConfig()
        {
            lock (_locker)
            {
                try
                {
                    using (new ImpersonateHelper())
                    {
                        string str = AddinSetting.CurrentUser.Read("SelfSelectConfig");
                        // Each call rereads the stored setting and replaces the cache. If reading
                        // or parsing throws, the cache is reset to an empty configuration rather
                        // than keeping the previous one.
                        _cachedConfig = Serialization<SelfSelectConfig>.FromJson(str);
                        FireSelfSelectChangeEvent(_cachedConfig);
                    }

                    return _cachedConfig;
                }
                catch (Exception ex)
                {
                    _cachedConfig = new SelfSelectConfig();
                    LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + ex.Message);
                    return _cachedConfig;
                }
            }
        }

        /// <summary>
        /// Gets the merged config.
        /// </summary>
        /// <param name="configToUpdate">The config to update.</param>
        /// <param name="cachedConfig">The cached config.</param>
        /// <returns>The config to update, with missing values taken from the cached config.</returns>
        private static SelfSelectConfig GetMergedConfig(SelfSelectConfig configToUpdate, SelfSelectConfig cachedConfig)
        {
            // With a null update, the cached config becomes the merge result, which UpdateConfig
            // then finds unchanged.
            if (configToUpdate == null)
            {
                return cachedConfig;
            }
            // The incoming object is modified and returned, not copied, and each null field takes
            // the cached value. For example, cached segment A, role B and tags C, merged with an
            // update that sets only segment X, yields X, B and C. An empty string is not null, so
            // it replaces the cached value.
            var newConfig = configToUpdate;

            newConfig.CustomTags = newConfig.CustomTags ?? cachedConfig?.CustomTags;
            newConfig.SmbRole = newConfig.SmbRole ?? cachedConfig?.SmbRole;
            newConfig.Segment = newConfig.Segment ?? cachedConfig?.Segment;

            return newConfig;
        }

        private const string SelfSelectChanged = "SelfSelectChanged";
        /// <summary>
        /// Publishes the configuration as JSON through the event hub under the SelfSelectChanged
        /// name. A null configuration fires nothing.
        /// </summary>
        private static void FireSelfSelectChangeEvent(SelfSelectConfig config)
        {
            if (config != null)
            {
                Event evt = new Event()
                {
                    Name = SelfSelectChanged,
                    EventArgs = config.ToJson()
                };

                EventHelper.FireCustomEvent(evt);
            }
        }

        /// <summary>
        /// Writes the three fields as string values under a fixed current-user key, with null
        /// fields stored as empty strings. Any exception is logged and swallowed, so the caller
        /// continues.
        /// </summary>
        private void SaveConfigToRegistry(SelfSelectConfig config)
        {
            try
            {
                var keyPath = @"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService";
                var segment = "Segment";
                var smbRole = "SMBRole";
                var customTags = "CustomTags";
                _registryHelper.WriteValue(keyPath, segment, config.Segment ?? string.Empty, false,
                    RegistryValueType.REG_SZ);
                _registryHelper.WriteValue(keyPath, smbRole, config.SmbRole ?? string.Empty, false,
                    RegistryValueType.REG_SZ);
                _registryHelper.WriteValue(keyPath, customTags, config.CustomTags ?? string.Empty, false,
                    RegistryValueType.REG_SZ);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while SaveConfigToRegistry. ErrMsg: " + ex.Message);
            }
        }
    }
}
