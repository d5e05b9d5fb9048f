using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json;
using System;

namespace Evritra.Vantage.SystemUpdateAddin.Defer
{
    /// <summary>
    /// The download-and-install request that a user deferred when the device manager (LDM) asked for it; the defer
    /// task runs it. Kept in the registry, since the task may run after the add-in was unloaded.
    /// </summary>
    public class DeferralContext
    {
        private const string HKLM_DEFER_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string HKLM_DEFERRAL_CONTEXT = @"DeferralContext";

        private static readonly Lazy<DeferralContext> instance = new Lazy<DeferralContext>(() => new DeferralContext());

        private readonly RegistryHelper registryHelper = new RegistryHelper();

        public static DeferralContext Instance()
        {
            return instance.Value;
        }

        public class DeferralContextData
        {
            public DownloadAndInstallRequest downloadAndInstallRequest;
        }

        /// <summary>
        /// The deferred request, null when there is none
        /// </summary>
        public DeferralContextData Data
        {
            get
            {
                string json = registryHelper.QueryValue(HKLM_DEFER_PATH, HKLM_DEFERRAL_CONTEXT, false);
                return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<DeferralContextData>(json);
            }
        }

        public void Save(DeferralContextData data)
        {
            registryHelper.WriteValue(HKLM_DEFER_PATH, HKLM_DEFERRAL_CONTEXT, JsonConvert.SerializeObject(data), false, RegistryValueType.REG_SZ);
        }

        public void Clear()
        {
            registryHelper.DeleteValue(HKLM_DEFER_PATH, HKLM_DEFERRAL_CONTEXT, false);
        }
    }
}
