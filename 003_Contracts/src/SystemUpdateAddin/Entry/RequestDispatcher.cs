/*
 * Routes incoming requests to handler methods of a single responder object, but only after the
 * calling process passes a trust check. HandleRequest authorizes the caller pid through IsTrusted,
 * then looks up the handler by contract name and then by command name in a two-level map. Trust
 * decisions are cached per pid together with the process start time, so a later process reusing
 * that pid does not inherit the result. InitSupportedList can widen the app and process
 * allow-lists at runtime, and it affects every later trust check.
 */
using Evritra.CertificateValidation;
using Evritra.Vantage.SystemUpdateAddin.Hypothesis;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace Evritra.Vantage.SystemUpdateAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Static field initializers run in textual order, so this must stay above
        /// ContractHandlerMap, whose delegates are bound to this instance.
        /// </summary>
        private static readonly RequestResponder requestResponder = RequestResponder.GetInstance();

        /// <summary>
        /// Outer key is the contract name, inner key the command name; lookups are case-sensitive,
        /// so "get-capability" yields a 404 response.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            {
                "SystemOptimization.SystemUpdate",
                new Dictionary<string, CommandHandler>
                {
                    { "Get-Capability",  requestResponder.GetCapability },
                    { "Get-AvailableUpdates",  requestResponder.GetAvailableUpdates},
                    { "Get-UpdateSchedule",  requestResponder.GetScheduler},
                    { "Get-UpdateHistory",  requestResponder.GetUpdateHistory},
                    { "Get-MostRecentUpdateInfo",  requestResponder.GetMostRecentUpdateInfo},
                    { "Get-UpdateStatus",  requestResponder.GetStatus},
                    { "Get-CriticalUpdateNumber",  requestResponder.GetCriticalUpdateNumber},
                    { "Get-UpdateParameters",  requestResponder.GetUpdateParameters},
                    { "Get-IgnoredUpdates",  requestResponder.GetIgnoredUpdates},
                    { "Get-FreeDiskSpace",  requestResponder.GetFreeDiskSpace},
                    { "Get-UpdateScheduleV2",  requestResponder.GetSchedulerV2},
                    { "Set-UpdateSchedule",  requestResponder.SetScheduler},
                    { "Set-UpdateScheduleV2",  requestResponder.SetSchedulerV2},
                    { "Set-IgnoredUpdates",  requestResponder.SetIgnoredUpdates},
                    { "Set-UNCCredential",  requestResponder.SetUNCCredential},
                    { "Set-Proxy",  requestResponder.SetProxy},
                    { "Do-UnloadPlugin",  requestResponder.Do_UnloadPlugin},
                    { "Do-ExitWindows",  requestResponder.Do_ExitWindows},
                    { "Do-ControlUpdateProgress",  requestResponder.ControlUpdateProgress},
                    { "Do-DownloadAndInstallUpdates",  requestResponder.DoDownloadAndInstallUpdates},
                    { "Do-DownloadAndInstallAppComponent",  requestResponder.DoDownloadAndInstallApplication},
                    { "Do-DeleteHistoryItems",  requestResponder.DeleteHistoryItems},
                    { "Do-InsertHistoryItems",  requestResponder.InsertHistoryItems},
                    { "Get-DockInfo",  requestResponder.GetDockInfo},
                    { "Get-AvailableFirmware",  requestResponder.GetAvailableFirmware},
                    { "LaunchUWP",  requestResponder.LaunchUwp},
                    { "RebootNow",  requestResponder.RebootNow},
                    { "Do-AutoUpdate",  requestResponder.DoAutoUpdate},
                    { "Get-GroupPolicyInfo",  requestResponder.GetGroupPolicyInfo},
                    { "Do-RollbackUpdate", requestResponder.DoRollbackUpdate }
                }
            }
        };

        /// <summary>
        /// HandleRequest passes the caller's pid as sessionId.
        /// </summary>
        public delegate Response CommandHandler(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null);

        /// <summary>
        /// Package family names accepted as callers; InitSupportedList may add more.
        /// </summary>
        public static readonly HashSet<string> SupportedAppList = new HashSet<string> { "E046963F.EvritraCompanion_k1h2ywk1493x8", "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8" };
        /// <summary>
        /// Process names compared against Process.ProcessName, which carries no ".exe" suffix.
        /// </summary>
        public static readonly HashSet<string> SupportedProcessList = new HashSet<string> { "SUHelper", "EvritraNow", "EvritraBaiying" };
        /// <summary>
        /// Maps an accepted pid to its start time in ticks, as text; concurrent so parallel
        /// requests can read and write it.
        /// </summary>
        public static ConcurrentDictionary<uint, string> TrustedProc = new ConcurrentDictionary<uint, string>();

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Authorization comes before any lookup, so an untrusted caller gets 403 even for
                // an unknown command.
                if (!IsTrusted(req.CallerPid))
                {
                    return new Response() { ErrorDesc = "Forbidden", ErrorCode = 403, Type = ResponseType.Failure };
                }

                if (ContractHandlerMap.ContainsKey(req.Contract))
                {
                    if (ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                    {
                        // The handler's Response is returned unchanged, and progressCallback
                        // reaches it as given, possibly null.
                        return ContractHandlerMap[req.Contract][req.Command](req.Payload, req.CallerPid, req.ClientId, progressCallback);
                    }
                    else
                    {
                        return new Response() { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Failure };
                    }
                }
                else
                {
                    return new Response() { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Failure };
                }
            }
            catch (Exception ex)
            {
                // Also catches a null Contract or Command, which makes the Dictionary lookup
                // throw; its HResult and message become the reply.
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static bool IsTrusted(uint pid)
        {
            // A cache hit counts only if the recorded start time equals the current one; a new
            // process reusing the pid fails here and goes to the full check below.
            if (TrustedProc.TryGetValue(pid, out string startTime) && startTime != null && startTime == GetProcessStartTime(pid))
            {
                return true;
            }
            try
            {
                // Checks short-circuit left to right: a matching package name or IsControlledByLDM
                // is enough, otherwise the process name must be listed and its executable file
                // must be reported Trusted.
                if (SupportedAppList.Contains(WinRtUtil.GetPackageFamilyName(pid)) ||
                    Tvsu.Environment.EnvironmentManager.Instance.IsControlledByLDM() ||
                    (SupportedProcessList.Contains(Process.GetProcessById((int)pid).ProcessName) &&
                     FileValidator.GetTrustStatus(ProcessHelper.GetProcessFullPath((int)pid)) == TrustStatus.Trusted))
                {
                    // If the start time cannot be read, null is cached and the check above never
                    // matches it, so the next call re-runs the full check.
                    TrustedProc[pid] = GetProcessStartTime(pid);
                    return true;
                }
            }
            catch { }
            // Reached when no rule matches or any step throws, for example when the process has
            // already exited.
            return false;
        }

        private static string GetProcessStartTime(uint pid)
        {
            try
            {
                // Ticks give an exact, comparable value for telling two processes with the same
                // pid apart.
                return Process.GetProcessById((int)pid).StartTime.Ticks.ToString();
            }
            catch
            {
                // Null also results when the process is gone or its start time cannot be read.
                return null;
            }
        }

        public static void InitSupportedList()
        {
            // update supported app in runtime
            foreach (string appid in HypothesisSettings.GetInstance().SupportSystemUpdatePfnList)
            {
                // HashSet.Add ignores names already present, so calling this again adds no
                // duplicates.
                SupportedAppList.Add(appid);
            }
            foreach (string proc in HypothesisSettings.GetInstance().SupportSystemUpdateProcList)
            {
                SupportedProcessList.Add(proc);
            }
        }
    }
}
