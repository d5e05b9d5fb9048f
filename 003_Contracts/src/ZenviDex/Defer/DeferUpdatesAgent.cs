using Common.telrevex_util;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.Vantage.SystemUpdateAddin.Defer
{
    /// <summary>
    /// The deferral of updates that restart the machine, as the commercial group policy allows it
    /// (DeferUpdateEnabled, its limit and time): the deferrals left are counted in the registry and a
    /// deferred update runs again from the defer task.
    /// </summary>
    public class DeferUpdatesAgent
    {
        private const string HKLM_DEFER_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string HKLM_DEFER_COUNTER = @"DeferCounter";

        private readonly IRegistryQuery _RegistryQuery;
        private readonly ADPolicyAgentWrapper _ADPolicyAgentWrapper;

        private DeferUpdatesAgent(IRegistryQuery registryQuery, ADPolicyAgentWrapper adPolicyAgentWrapper)
        {
            _RegistryQuery = registryQuery;
            _ADPolicyAgentWrapper = adPolicyAgentWrapper;
        }

        /// <summary>
        /// The agent of this machine: the group policy's deferral where only Commercial Vantage is installed, none elsewhere
        /// </summary>
        public static DeferUpdatesAgent Create(IEnvironmentUtilitiesWrapper environmentUtilitiesWrapper)
        {
            var registry = new RegistryHelper();
            return new DeferUpdatesAgent(registry, environmentUtilitiesWrapper.IsOnlyVantageLEInstalled() ? new ADPolicyAgentWrapper(registry) : null);
        }

        /// <summary>True when the policy allows deferring, false when it forbids it, null when it is not set</summary>
        public bool? DeferUpdateEnabled => _ADPolicyAgentWrapper?.DeferUpdateEnabled;

        /// <summary>Minutes an update is deferred by</summary>
        public uint? DeferTime => _ADPolicyAgentWrapper?.DeferTime;

        /// <summary>How many times an update may be deferred</summary>
        public uint? DeferLimit => _ADPolicyAgentWrapper?.DeferLimit;

        /// <summary>
        /// The deferrals left: the limit until the user defers
        /// </summary>
        public uint? GetDeferCounter()
        {
            uint? limit = DeferLimit;
            if (limit == null)
            {
                return null;
            }
            uint counter;
            if (uint.TryParse(_RegistryQuery.QueryValue(HKLM_DEFER_PATH, HKLM_DEFER_COUNTER, false), out counter) && counter <= limit)
            {
                return counter;
            }
            return limit;
        }

        /// <summary>
        /// The deferrals left while deferring is enabled
        /// </summary>
        public uint? GetDeferAttempt()
        {
            return DeferUpdateEnabled == true ? GetDeferCounter() : null;
        }

        public void DecrementDeferCounter()
        {
            uint? counter = GetDeferCounter();
            if (counter > 0)
            {
                _RegistryQuery.WriteValue(HKLM_DEFER_PATH, HKLM_DEFER_COUNTER, counter - 1, false, RegistryValueType.REG_DWORD);
            }
        }

        /// <summary>
        /// The user let the updates run: the deferrals start again from the limit
        /// </summary>
        public void Clear()
        {
            _RegistryQuery.DeleteValue(HKLM_DEFER_PATH, HKLM_DEFER_COUNTER, false);
        }

        /// <summary>
        /// Another manager takes over the deferral: the deferrals counted so far are dropped
        /// </summary>
        public void ClearDeferSettings()
        {
            Clear();
        }

        /// <summary>
        /// Runs the deferred updates again at the given time (yyyy-MM-ddTHH:mm:ss)
        /// </summary>
        public void CreateTaskScheduler(string time)
        {
            ConfigScheduleTaskSubscription.Execute(new string[] { "CREATEDEFER", time });
        }
    }
}
