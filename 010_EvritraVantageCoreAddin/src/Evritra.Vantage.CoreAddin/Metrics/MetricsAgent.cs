/*
 * Holds the add-in's static telemetry logger, named with the assembly version, and sends one event
 * that puts update component info under the "WebAppUpdateConfig" key of a "GenericAction" event.
 */
using System;
using System.Collections.Generic;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace Evritra.Vantage.CoreAddin.Metrics
{
    public class MetricsAgent
    {
        public static TelemetryLogger TelemetryLogger { get; } = new TelemetryLogger(
            "VantageCoreAddin", typeof(MetricsAgent).Assembly.GetName().Version.ToString(), "JCI32DET5030");

        /// <summary>
        /// Any failure, including while gathering component info, is logged as a warning and not
        /// rethrown.
        /// </summary>
        public static void LogUpdateComponents()
        {
            try
            {
                TelemetryLogger.LogEvent(
                    "GenericAction",
                    new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
                    {
                        {
                            "WebAppUpdateConfig", UpdateManager.GetComponentsInfo()
                        }
                    });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }
    }
}
