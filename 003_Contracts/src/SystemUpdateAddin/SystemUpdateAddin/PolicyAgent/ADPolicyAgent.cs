/*
 * Reads machine-wide policy values under HKEY_LOCAL_MACHINE into static nullable flags that say
 * whether system, critical and recommended updates and the run-once step are allowed. UpdatePolicy
 * is the entry point. It clears the update flags and refreshes RunOnceDisabled. It then reads
 * either the commercial key, when IsVantageLEInstalled reports true, or the other policy key
 * otherwise. A null flag means the value was not configured. Each registry read sits in a catch
 * that logs the error and reports it through SendAdPolicyExceptionMetric instead of throwing.
 */
namespace Evritra.Vantage.SystemUpdateAddin
{
    using global::System;
    using Microsoft.Win32;
    using Tvsu.Util.Log;
    using Tvsu.Util;
    using static Tvsu.Util.MetricEventFactory;
    using Telrevex.Util;

    /// <summary>
    /// All members are static, so the flags are shared process-wide and each UpdatePolicy call
    /// overwrites what earlier calls read.
    /// </summary>
    internal class ADPolicyAgent
    {
        /// <summary>
        /// Key opened on the non-LE path, relative to HKEY_LOCAL_MACHINE; the three value names
        /// below are looked up under it.
        /// </summary>
        public static readonly string strADPolicyRegistryKey = "Software\\Policies\\Evritra\\E046963F.EvritraCompanion_k1h2ywk1493x8";
        private static readonly string strSystemUpdateRegistryValueName = "E40B12CE-C5DD-4571-BBC6-7EA5879A8472";
        private static readonly string strCriticalUpdateRegistryValueName = "70E80D9F_37C7_4C93_8C68_3EB61E57D2EE";
        private static readonly string strRecommendedUpdateRegistryValueName = "F939BA69-B60B-4095-8E8D-7A7D916E0B63";
        /// <summary>
        /// Key opened on the LE path, both for the page.systemUpdate value and for RunOnce.
        /// </summary>
        public static readonly string strCommercialADPolicyRegistryKey = "Software\\Policies\\Evritra\\Commercial Vantage";
        private static readonly string strCommercialRunOnce = "RunOnce";

        /// <summary>
        /// True when the system update policy is set to 1, false when set otherwise,
        /// null when the policy is not configured
        /// </summary>
        public static bool? SystemUpdateEnabled { get; private set; } = null;
        /// <summary>
        /// True when the critical update policy is set to 1, false when disabled, null when not configured
        /// </summary>
        public static bool? CriticalUpdateEnabled { get; private set; } = null;
        /// <summary>
        /// True when the recommended update policy is set to 1, false when disabled, null when not configured
        /// </summary>
        public static bool? RecommendedUpdateEnabled { get; private set; } = null;
        /// <summary>
        /// if disable Run once, this variable is true. otherwise this variable is false
        /// </summary>
        public static bool? RunOnceDisabled { get; private set; } = null;

        private static TvsuLogger logger = TvsuLogger.Instance;
        public static void UpdatePolicy()
        {
            logger.Info("Start UpdatePolicy");
            // Only the three update flags are cleared; RunOnceDisabled keeps its previous value
            // unless UpdateRunOncePolicy assigns it.
            SystemUpdateEnabled = null;
            CriticalUpdateEnabled = null;
            RecommendedUpdateEnabled = null;

            // RunOncePolicy is effective in Vantage or product version
            UpdateRunOncePolicy();

            // The two install types read different keys and value names, so exactly one branch
            // runs per call.
            if (EnvironmentUtilities.IsVantageLEInstalled()) // Vantage LE
            {
                UpdatePolicyLE();
            }
            else // Vantage or product version
            {
                try
                {
                    // OpenSubKey returns null when the key is absent, which leaves all three flags
                    // null.
                    RegistryKey adPolicyRegistryKey = Registry.LocalMachine.OpenSubKey(strADPolicyRegistryKey);
                    if (adPolicyRegistryKey != null)
                    {
                        object regValue = adPolicyRegistryKey.GetValue(strCriticalUpdateRegistryValueName);
                        if (regValue != null)
                        {
                            // Any value whose text is not exactly "1", such as 0 or 2, counts as
                            // disabled; a REG_DWORD of 1 converts to the text "1".
                            CriticalUpdateEnabled = regValue.ToString().Equals("1");
                        }

                        regValue = adPolicyRegistryKey.GetValue(strRecommendedUpdateRegistryValueName);
                        if (regValue != null)
                        {
                            RecommendedUpdateEnabled = regValue.ToString().Equals("1");
                        }

                        regValue = adPolicyRegistryKey.GetValue(strSystemUpdateRegistryValueName); // if not 1, critical and recommended updates are disabled
                        if (regValue != null)
                        {
                            // The system value is read last so that it can override the two flags
                            // read just before it.
                            SystemUpdateEnabled = regValue.ToString().Equals("1");
                            // ?? binds tighter than ?:, so this means (SystemUpdateEnabled ??
                            // false) ? CriticalUpdateEnabled : false. With system "0" and critical
                            // "1", critical ends false; with system "1", it keeps the true, false
                            // or null that was read.
                            CriticalUpdateEnabled = SystemUpdateEnabled ?? false ? CriticalUpdateEnabled : false;
                            RecommendedUpdateEnabled = SystemUpdateEnabled ?? false ? RecommendedUpdateEnabled : false;
                        }

                        adPolicyRegistryKey.Close();
                    }
                }
                catch (Exception e)
                {
                    // Flags assigned before the exception keep their values, and the rest stay
                    // null.
                    logger.Info("UpdatePolicy Exception：" + e.Message);
                    var reason = string.Format("Exception while handling UpdatePolicy:  \r\n exception info:{0}", e.ToString());
                    SendAdPolicyExceptionMetric("SUAddin - UpdatePolicy: General Exception - " + reason);
                }
            }
        }

        private static void UpdatePolicyLE()
        {
            RegistryKey adPolicyRegistryKey = null;

            try
            {
                adPolicyRegistryKey = Registry.LocalMachine.OpenSubKey(strCommercialADPolicyRegistryKey);
                if (adPolicyRegistryKey != null)
                {
                    // The flag stores the result of comparing the text with "0", so a stored 0
                    // gives true, any other present value gives false, and ?. gives null when the
                    // value is absent.
                    SystemUpdateEnabled = adPolicyRegistryKey.GetValue("page.systemUpdate")?.ToString().Equals("0"); // disable only when policy = 0. if policy does not exist, return null
                }
            }
            catch (Exception e)
            {
                logger.Info("UpdatePolicy LE Exception：" + e.Message);
                var reason = string.Format("Exception while handling UpdatePolicy LE:  \r\n exception info:{0}", e.ToString());
                SendAdPolicyExceptionMetric("SUAddin - UpdatePolicy: General Exception - " + reason);
            }
            finally
            {
                // Runs on both success and failure, so the key handle is released either way.
                adPolicyRegistryKey?.Close();
            }
        }

        public static void UpdateRunOncePolicy()
        {
            // On non-LE installs this method changes nothing, so RunOnceDisabled stays null unless
            // an earlier call set it.
            if (EnvironmentUtilities.IsVantageLEInstalled()) // Vantage LE
            {
                RegistryKey adPolicyRegistryKey = null;

                try
                {
                    // RunOnce is never disabled when the device is controlled by LDM
                    if (Tvsu.Environment.EnvironmentManager.Instance.IsControlledByLDM())
                    {
                        // The finally block still runs after this return, with a null key that ?.
                        // skips.
                        RunOnceDisabled = false;
                        return;
                    }

                    adPolicyRegistryKey = Registry.LocalMachine.OpenSubKey(strCommercialADPolicyRegistryKey);
                    // If the key is absent, RunOnceDisabled keeps whatever value it had before.
                    if (adPolicyRegistryKey != null)
                    {
                        object regValue = adPolicyRegistryKey.GetValue(strCommercialRunOnce);
                        if (regValue != null)
                        {
                            // Only the text "1" disables run-once; any other present value enables
                            // it, as an absent value does below.
                            RunOnceDisabled = regValue.ToString().Equals("1") ? true : false;
                        }
                        else
                        {
                            RunOnceDisabled = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Info("UpdatePolicy LE Exception：" + e.Message);
                    var reason = string.Format("Exception while handling UpdateRunOncePolicy:  \r\n exception info:{0}", e.ToString());
                    SendAdPolicyExceptionMetric("SUAddin - UpdateRunOncePolicy: General Exception - " + reason);
                }
                finally
                {
                    adPolicyRegistryKey?.Close();
                }
            }
        }

        public static void SendAdPolicyExceptionMetric(string reason)
        {
            // All three catch sites route their reason here, tagged with ExceptionType
            // "UpdateAdPolicy".
            ExceptionEventTaskParams exEventTaskParams = new ExceptionEventTaskParams { ExceptionInfo = reason, ExceptionType = "UpdateAdPolicy" };

            NewMetricCollection.Exception(exEventTaskParams, "");
        }
    }
}
