/*
 * Exposes the system update add-in's request handlers, which a host calls with a JSON payload, a
 * session id, a client id and an optional progress callback. Most handlers turn the payload into a
 * typed request and pass it to one shared SystemUpdateAgent. They then wrap the agent's result as
 * JSON in a Response with ErrorCode 0. A null deserialization yields the shared invalid-parameter
 * response (code 1), and exceptions are usually logged and turned into a null return. A single
 * lazily built instance runs one-time setup in a fixed order, and several synchronous handlers
 * block on private Task-returning helpers. The same instance also handles schedule,
 * registry-change, login, launch and dock device events.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Vantage.SystemUpdateAddin;
using Evritra.Vantage.SystemUpdateAddin.Dock;
using Evritra.Vantage.SystemUpdateAddin.GeneralService;
using Evritra.Vantage.SystemUpdateAddin.PayloadTypes;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Tvsu.Engine;
using static Tvsu.Logic.ProgressThread;
using Tvsu.Util;
using Telrevex.Util.Enum;
using Tvsu.Util.Log;
using static Tvsu.Util.MetricEventFactory;
using ScheduleUpdateXML = Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

namespace Evritra.Vantage.SystemUpdateAddin
{
    /// <summary>
    /// Request Responder
    /// </summary>
    public class RequestResponder
    {
        /// <summary>
        /// With Lazy's default thread-safety mode the private constructor runs at most once, even
        /// when the first calls race. The constructor catches every Exception from its setup steps,
        /// so no such exception reaches the Lazy and a failed setup is never cached as a thrown
        /// exception.
        /// </summary>
        private static readonly Lazy<RequestResponder> _instance
            = new Lazy<RequestResponder>(() => { return new RequestResponder(); });

        /// <summary>
        /// Make RequestResponder as singleton class
        /// </summary>
        /// <returns></returns>
        public static RequestResponder GetInstance()
        {
            // Every handler and event callback in the process goes through this one instance, so
            // the agent and the registry-change lock below are shared by all callers.
            return _instance.Value;
        }

        /// <summary>
        /// Static so the static dock helper can log through it; most other methods log through
        /// LogUtil.Logger instead.
        /// </summary>
        private static TvsuLogger logger = TvsuLogger.Instance;
        private const int MAX_ALIVE_MINUTES = 3 * 60;

        /// <summary>
        /// Returned by reference, not copied, whenever a payload deserializes to null, so every
        /// caller gets the same object and nothing may modify a returned Response in place.
        /// ErrorCode 1 sets it apart from success (0) and from the deferral rejection (2) used
        /// below.
        /// </summary>
        private static readonly Response InvalidParamResponse = new Response()
        {
            ErrorCode = 1,
            ErrorDesc = "Parameter is invalid.",
            Type = ResponseType.RESPONSE
        };

        /// <summary>
        /// Does the real work for nearly every handler and is assigned only in the constructor. If
        /// a step before the assignment throws, the constructor's catch swallows the exception and
        /// the field stays null.
        /// </summary>
        private readonly SystemUpdateAgent _systemUpdateAgent;

        /// <summary>
        /// Constuctor
        /// </summary>
        private RequestResponder()
        {
            // Order matters: the registry tag and the network-event unregistration run before the
            // agent exists, while policy settings and the permission check need the agent. Each
            // step runs only if the previous step did not throw an exception that escapes it.
            try
            {
                WriteAddinExistRegistry();
                UnRegisterNetworkEvent();

                _systemUpdateAgent = new SystemUpdateAgent();

                UpdateADPolicySettings();

                CheckDataFolderPermission();
            }
            catch (Exception ex)
            {
                // The full ex.ToString(), stack included, goes to both the log and the exception
                // metric, and the constructor then returns normally.
                string info = string.Format("Exception while creating a RequestReponder:  \r\n exception info:{0}", ex.ToString());
                logger.Info(info);
                SendRequestReponderExceptionMetric($"SUAddin - RequestReponder: General Exception - {info}");
            }
        }

        /// <summary>
        /// Registry key that receives the add-in's applicability tag value written below.
        /// </summary>
        private const string _PluginApplicableRegPath = @"HKLM\SOFTWARE\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// Writes the tag value "true" only when QueryValue returns null, so an existing value is
        /// left as it is. Any exception is logged at info level and swallowed, so the constructor
        /// always moves on to the next step.
        /// </summary>
        private void WriteAddinExistRegistry()
        {
            LogUtil.Logger.Info("WriteAddinExitRegistry...");
            try
            {
                var regHelper = new RegistryHelper();
                if (regHelper.QueryValue(_PluginApplicableRegPath, "ZenviDexExist", isTvRoot: false) == null)
                {
                    regHelper.WriteValue(_PluginApplicableRegPath, "ZenviDexExist", "true", isTvRoot: false, RegistryValueType.String);
                }
                LogUtil.Logger.Info("ZenviDexExist key was created in registry on HKLM\\SOFTWARE\\Evritra\\ImController\\Applicability\\Tags");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("When WriteAddinExitRegistry got exception:" + ex.Message);
            }

        }

        /// <summary>
        /// Builds a subscription argument that lists the Disconnect and Connect network triggers
        /// and unregisters it. There is no catch here, so a failure reaches the constructor's
        /// handler and skips the agent creation that follows.
        /// </summary>
        private void UnRegisterNetworkEvent()
        {
            var arg = new NetworkEventSubArgs();
            NetworkChangeTrigger[] triggerItems = {
                NetworkChangeTrigger.Disconnect
                , NetworkChangeTrigger.Connect
            };

            arg.Triggers = triggerItems;

            EventHelper.UnRegisterEvent(arg);
        }

        #region Access methods

        /// <summary>
        /// LaunchUwp
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback">Pseudo parameter AddinInterface ensures the size of the parameter list</param>
        /// <returns></returns>
        public Response LaunchUwp(string payload, uint SessionId, string clientId, Action<Response> progressCallback)
        {
            // Stays null unless parsing and launching both finish. Invalid JSON makes
            // JObject.Parse throw, and a missing "familyName" property makes the indexer return
            // null so ToString throws. In both cases the catch logs the payload and null is
            // returned.
            Response result = null;
            try
            {
                var inputJObject = JObject.Parse(payload);
                if (inputJObject != null)
                {
                    var familyName = inputJObject["familyName"].ToString();

                    var bLauched = _systemUpdateAgent.LaunchUwp(familyName);

                    // ErrorCode is 0 whether or not the launch worked; callers must read ErrorDesc
                    // ("Succeed" or "Failed") to tell the outcomes apart.
                    result = new Response()
                    {
                        ErrorCode = 0,
                        ErrorDesc = bLauched ? "Succeed" : "Failed",
                        Payload = string.Empty,
                        Type = ResponseType.RESPONSE
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// RebootNow
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response RebootNow(string payload, uint SessionId, string clientId, Action<Response> progressCallback)
        {
            Response resultJObject = null;
            try
            {
                // Same reporting rule as LaunchUwp: ErrorCode 0 with the outcome in ErrorDesc, and
                // null only if RestartSystem throws. The payload and ids are not used.
                bool bRebooted = Tvsu.Util.ExitWindows.RestartSystem();

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = bRebooted ? "Succeed" : "Failed",
                    Payload = string.Empty,
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception when calling rebootnow. ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// GetCapability
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetCapability(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;
            try
            {
                // The metrics preference is refreshed before the agent is queried, a step many
                // handlers below repeat before their first agent call.
                _systemUpdateAgent.SetMetricsPreference();

                var capabilities = _systemUpdateAgent.GetCapabilities();

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = capabilities.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// SetUNCCredential
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response SetUNCCredential(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;
            try
            {
                // A payload that deserializes to null returns the shared invalid-parameter
                // response before the agent is touched. Otherwise the agent's reply becomes the
                // JSON payload of a success response.
                var request = SerializeUtil.Serialization<SetUNCCredentialRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                var response = _systemUpdateAgent.SetUNCCredential(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// GetCriticalUpdateNumber
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetCriticalUpdateNumber(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Blocks the calling thread on .Result until the async helper finishes. The helper
            // catches its own exceptions, so this returns the helper's Response or null.
            return Get_CriticalUpdateNumber(payload).Result;
        }

        /// <summary>
        /// GetUpdateParameters
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetUpdateParameters(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // No metrics-preference refresh here, and the payload is ignored. The helper builds
            // its result synchronously and returns Task.FromResult, so .Result does not actually
            // wait.
            return Get_UpdateParameters().Result;
        }

        /// <summary>
        /// A RPC interface to Get Update History
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetUpdateHistory(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Payload and session id are ignored; the helper reads the agent's update records and
            // returns a completed Task, so .Result returns at once.
            return Get_UpdateHistory().Result;
        }

        /// <summary>
        /// A RPC interface to Get most recent update installed
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"> Not Apply </param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetMostRecentUpdateInfo(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Ignores every argument; the helper asks the agent for the most recent installed
            // update and returns an already completed Task.
            return Get_MostRecentUpdateInfo().Result;
        }

        /// <summary>
        /// SetProxy
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response SetProxy(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Calls a synchronous helper directly, with no Task and no metrics-preference refresh.
            return Set_Proxy(payload);
        }
        
        /// <summary>
        /// GetDockInfo
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetDockInfo(string payload, uint sessionId, string clientId, Action<Response> progressCallback)
        {
            Response resultJObject = null;

            try
            {
                // The raw payload string goes straight to the agent without deserialization, so
                // there is no invalid-parameter check. Any failure in the agent ends in the catch
                // and a null return.
                var response = _systemUpdateAgent.GetDockInfo(payload);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// GetAvailableFirmware
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetAvailableFirmware(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // FirmwareOnly limits the search. Unlike GetAvailableUpdates, this handler has no
            // deferral-task gate, so it runs for every client id.
            return Get_AvailableUpdates(payload, sessionId, ExecuteType.FirmwareOnly, progressCallback).Result;
        }

        /// <summary>
        /// GetAvailableUpdates
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetAvailableUpdates(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            // The && chain short-circuits, so the two deferral-task lookups run only for the one
            // client id compared first. For that client, an existing deferral task for which
            // IsDeferTaskCreatedByLDM is true rejects the request with ErrorCode 2 and a null
            // payload. This happens before any metrics refresh or search starts.
            if (clientId == "Evritra Device Manager" && _systemUpdateAgent.IsDeferTaskExist() && _systemUpdateAgent.IsDeferTaskCreatedByLDM()) {
                return new Response()
                {
                    ErrorCode = 2,
                    ErrorDesc = "There's a deferral task, cannot process any checking or installing request.",
                    Payload = null,
                    Type = ResponseType.RESPONSE
                };
            }
            _systemUpdateAgent.SetMetricsPreference();
            // FirmwareAndDriver widens the search compared with GetAvailableFirmware; otherwise
            // both handlers share the same helper and its running-instance handling.
            return Get_AvailableUpdates(payload, sessionId, ExecuteType.FirmwareAndDriver, progressCallback).Result;
        }

        /// <summary>
        /// ControlUpdateProgress
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response ControlUpdateProgress(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Refreshes the metrics preference and then blocks on a helper that returns an already
            // completed Task.
            return Do_ControlUpdateProgress(payload).Result;
        }

        /// <summary>
        /// DoDownloadAndInstallUpdates
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response DoDownloadAndInstallUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Progress from the install passes through a queue that a background task drains. The
            // agent's progress calls therefore only enqueue and never wait on the caller's
            // callback.
            _systemUpdateAgent.SetMetricsPreference();

            // Keep-alive is requested before any work and cancelled through the agent at the end.
            // The deferral-rejection path also reaches that cancel, because it falls through to
            // the shutdown steps.
            AddinEnvironment.RequestKeepAlive();

            // The pump keeps looping while running is true or the queue still holds items. running
            // turns false only after the final result exists, so progress enqueued just before
            // completion is still delivered.
            var running = true;
            ConcurrentQueue<Response> progressQueue = new ConcurrentQueue<Response>();
            Task asyncProgressCallbackTask = Task.Run(() =>
            {
                // If the caller's callback throws, the loop ends and the exception is swallowed.
                // Items still queued are then never delivered, and the Wait below returns
                // normally.
                try
                {
                    // When the queue is empty and running is still true, the loop sleeps 50 ms
                    // between polls, so a progress update can be delayed by about that much.
                    // Example: with 3 items queued when running turns false, the loop invokes all
                    // 3 and then exits on the empty check.
                    while (running || !progressQueue.IsEmpty)
                    {
                        if (progressQueue.TryDequeue(out var progress))
                        {
                            progressCallback?.Invoke(progress);
                        }
                        else Thread.Sleep(50);
                    }
                }
                catch (Exception) { }
            });

            // Passed to the agent in place of the caller's callback; it only enqueues, so the
            // install thread never runs caller code.
            var syncProgressCallback = new Action<Response>(progress =>
            {
                progressQueue.Enqueue(progress);
            });

            Response result = null;
            // Same deferral gate as GetAvailableUpdates. It is checked after keep-alive and the
            // pump have started, so a rejected request still stops the pump and cancels keep-alive
            // below.
            if (clientId == "Evritra Device Manager" && _systemUpdateAgent.IsDeferTaskExist() && _systemUpdateAgent.IsDeferTaskCreatedByLDM())
            {
                result = new Response()
                {
                    ErrorCode = 2,
                    ErrorDesc = "There's a deferral task, cannot process any checking or installing request.",
                    Payload = null,
                    Type = ResponseType.RESPONSE
                };
            } else
            { 
                // Blocks on .Result. The helper catches its own exceptions and returns null, so
                // result may be null here.
                result = Do_DownloadAndInstallUpdates(payload, SessionId, clientId, syncProgressCallback).Result;
            }

            // Clearing the flag lets the pump leave its loop once the queue is empty.
            running = false;
            // Waiting makes every queued progress response reach the caller before the final
            // response is returned. Without it, progress could arrive after the final result.
            asyncProgressCallbackTask.Wait();

            _systemUpdateAgent.CancelKeepAlive();

            return result;
        }

        /// <summary>
        /// GetScheduler
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetScheduler(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // Filters the schedule by severity; GetSchedulerV2 differs only in filtering by
            // package type. Neither handler reads the payload.
            return Get_Scheduler(ScheduleUpdateXML.ScheduleUpdateFilterType.Severity).Result;
        }

        /// <summary>
        /// GetSchedulerV2
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetSchedulerV2(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            // PackageType filter. The helper and the response shape are the same as in
            // GetScheduler.
            return Get_Scheduler(ScheduleUpdateXML.ScheduleUpdateFilterType.PackageType).Result;
        }

        /// <summary>
        /// SetScheduler
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response SetScheduler(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Both scheduler setters go through the same helper and the same SetScheduleRequest
            // type, so V1 and V2 payloads are handled identically.
            return Set_Scheduler(payload).Result;
        }

        /// <summary>
        /// SetSchedulerV2
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response SetSchedulerV2(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Identical to SetScheduler: the metrics refresh, then the shared helper with the raw
            // payload.
            return Set_Scheduler(payload).Result;
        }

        /// <summary>
        /// GetStatus
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetStatus(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // The caller's progress callback is passed straight through to the agent, with no
            // queue pump in between.
            return Get_Status(payload, sessionId, progressCallback).Result;
        }

        /// <summary>
        /// GetIgnoredUpdates
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetIgnoredUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // The payload is ignored; the helper returns the agent's ignored-update list as an
            // already completed Task.
            return Get_IgnoredUpdates().Result;
        }

        /// <summary>
        /// GetFreeDiskSpace
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetFreeDiskSpace(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Passes null instead of the caller's progressCallback, so no progress from the
            // disk-space query reaches the caller. The payload is ignored.
            return Get_FreeDiskSpace(null).Result;
        }
        /// <summary>
        /// SetIgnoredUpdates
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response SetIgnoredUpdates(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            _systemUpdateAgent.SetMetricsPreference();
            // Calls a synchronous helper that deserializes the payload and returns the shared
            // invalid-parameter response on null.
            return Set_IgnoredUpdates(payload);
        }

        /// <summary>
        /// InsertHistoryItem
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response InsertHistoryItems(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                // Same pattern as DeleteHistoryItems: deserialize, return the invalid-parameter
                // response on null, otherwise serialize the agent's status into a success
                // response. Exceptions produce a null return.
                var request = SerializeUtil.Serialization<InsertHistoryItemsRequest>.FromJson(payload);
                if (null == request)
                {
                    return InvalidParamResponse;
                }

                var status = _systemUpdateAgent.InsertUpdateHistoryItems(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = status.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// DeleteHistoryItems
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response DeleteHistoryItems(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                // A null request stops here with the invalid-parameter response, and the agent's
                // delete is skipped.
                var request = SerializeUtil.Serialization<DeleteHistoryItemsRequest>.FromJson(payload);
                if (null == request)
                {
                    return InvalidParamResponse;
                }

                var status = _systemUpdateAgent.DeleteUpdateHistoryItems(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = status.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

   
        /// <summary>
        /// Do_ExitWindows
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response Do_ExitWindows(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                // Unlike RebootNow, the options come from the payload as an ExitWindowsRequest,
                // and the agent's reply is returned as JSON.
                var request = SerializeUtil.Serialization<ExitWindowsRequest>.FromJson(payload);
                if (null == request)
                {
                    return InvalidParamResponse;
                }

                var response = _systemUpdateAgent.DoExitWindows(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// Do_UnloadPlugin
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="SessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response Do_UnloadPlugin(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                // The argument true is passed through to the agent unchanged.
                _systemUpdateAgent.UnloadAddin(true);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = string.Empty,
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Throws exception when handling the Do-UnloadPlugin Request");
                // ErrorCode stays 0 even on failure. The failure shows in ErrorDesc "Failed" and
                // in the exception message placed in Payload, so this handler returns a Response
                // instead of null when it fails.
                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Failed",
                    Payload = ex.Message,
                    Type = ResponseType.RESPONSE
                };
            }

            return resultJObject;
        }

        /// <summary>
        /// Builds a new ContractAgent for each call and bypasses the shared agent. It has no
        /// keep-alive, no deferral check and no metrics refresh, passes CancellationToken.None, and
        /// hands the caller's callback over directly.
        /// </summary>
        public Response DoDownloadAndInstallApplication(string payload, uint SessionId, string clientId, Action<Response> progressCallback = null)
        {
            ContractAgent contractAgent = new ContractAgent();
            return contractAgent.DoDownloadCommonApplication(payload, progressCallback, CancellationToken.None);
        }

        #endregion Access methods
        #region Private methods

        /// <summary>
        /// Do_ControlUpdateProgress
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Task<Response> Do_ControlUpdateProgress(string payload)
        {
            // Not async: it does all its work synchronously and wraps the outcome, possibly null,
            // in a completed Task.
            Response resultJObject = null;

            try
            {
                var request = SerializeUtil.Serialization<ControlUpdateRequest>.FromJson(payload);
                if (request is null)
                {
                    return Task.FromResult(InvalidParamResponse);
                }

                var response = _systemUpdateAgent.SystemUpdate_ControlUpdateProgress(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Get_CriticalUpdateNumber
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private async Task<Response> Get_CriticalUpdateNumber(string payload)
        {
            // Truly awaits the agent. An exception thrown before or after the await is caught
            // here, so the awaiting wrapper gets null instead of a faulted Task.
            Response resultJObject = null;

            try
            {
                var request = SerializeUtil.Serialization<CriticalUpdateRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                var result = await _systemUpdateAgent.GetCriticalUpdateNumber(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// Get_UpdateParameters
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_UpdateParameters()
        {
            // Synchronous despite the Task return type; GetUpdateParameters blocks on .Result,
            // which returns at once.
            Response resultJObject = null;

            try
            {
                var parameters = _systemUpdateAgent.GetUpdateParameters();

                resultJObject = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = parameters.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Get_UpdateHistory
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_UpdateHistory()
        {
            Response resultJObject = null;

            try
            {
                // The update history comes from the agent's stored update records and is
                // serialized as the payload.
                var result = _systemUpdateAgent.GetUpdateRecord();

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Get_MostRecentUpdateInfo
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_MostRecentUpdateInfo()
        {
            Response resultJObject = null;
            try
            {
                // Whatever the agent returns, including null, is serialized as the payload.
                var result = _systemUpdateAgent.GetMostRecentUpdateInfo();

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Returns a plain Response, not a Task. A null request gives the shared invalid-parameter
        /// response, and an exception gives null.
        /// </summary>
        private Response Set_Proxy(string payload)
        {
            Response resultJObject = null;

            try
            {
                var request = SerializeUtil.Serialization<SetProxyRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }
                
                var response = _systemUpdateAgent.SystemUpdate_SetProxy(request);
                
                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// Runs at most one search at a time through the agent's running flag. A busy agent
        /// produces an "instance is running" status instead of a second search. result starts as an
        /// empty response so both branches can serialize a payload.
        /// </summary>
        private async Task<Response> Get_AvailableUpdates(string payload, uint sessionId, ExecuteType executeType, Action<Response> progressCallback = null)
        {
            UpdateInformationResponse result = new UpdateInformationResponse();
            bool searchStarted = false;

            try
            {
                var request = SerializeUtil.Serialization<UpdateInformationRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                // This method reads the flag and clears it after a search it started, but never
                // sets it here.
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    logger.Info(string.Format("Get_AvailableUpdates instances is running!"));
                    // Status holds the enum's numeric value as text: the enum goes through
                    // Convert.ToUInt32 and then ToString, with an empty UpdateInfo array.
                    result.Status = Convert.ToUInt32(ResultStatus.InstanceIsRunning).ToString();
                    result.UpdateInfo = new UpdateInformation[0];
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(progressCallback, SystemUpdateAgent.MSG_TYPE.GetAvailableUpdate);

                    //Metric Task Informed:Update checking process already started
                    var HKResult = MetricEventFactory.Constants.TaskResult.Fail + "-rc=" + ResultStatus.InstanceIsRunning.ToString().ToLower();
                    // The metric text is the Fail constant, then "-rc=", then the enum name in
                    // lower case, e.g. "…-rc=instanceisrunning".
                    NewMetricCollection.Exception(new ExceptionEventTaskParams()
                    {
                        ExceptionInfo = "Manual check for updates exception:" + HKResult,
                    });
                }
                else
                {
                    // A static launch-mode value is set before the search so that metrics sent
                    // during it carry this trigger.
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.FootPrint.ToString();
                    // Set before the task-list and schedule calls, so an exception from any of
                    // them, not only from the search, still clears the running flag in the catch.
                    searchStarted = true;
                    // From here the order is fixed: create the task list for the session, tell the
                    // schedule manager, run the search with progress, store the translated result,
                    // set the stage to idle, broadcast a None status, and clear the flag. If the
                    // search throws, only the flag is cleared.
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeManualSearch(sessionId);
                    ScheduleUpdateStatusManager.Instance.OnMannualSearchStarted();
                    result = await _systemUpdateAgent.SystemUpdate_GetAvailableUpdates(request, progressCallback, executeType);
                    UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(TranslateToCheckForUpdatesResult(result));
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                    _systemUpdateAgent.SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.None, string.Empty, null, null, null);
                    _systemUpdateAgent.Set_IsInstancesRunning(false);
                }                    
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
                if (searchStarted)
                {
                    _systemUpdateAgent.Set_IsInstancesRunning(false);
                }
                // Returns null, not an error Response; the public wrapper passes that null
                // straight to the caller.
                return null;
            }
            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = result.ToJson(),
                Type = ResponseType.RESPONSE
            };
        }


        /// <summary>
        /// Copies only Status and UpdateInfo. A null input gives a default-constructed result with
        /// both fields left unset, and an exception is logged and that partial result returned.
        /// </summary>
        private Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult TranslateToCheckForUpdatesResult(Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse updateInformation)
        {
            Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult result = new Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult();
            try
            {
                if (null != updateInformation)
                {
                    result.Status = updateInformation.Status;
                    result.UpdateInfo = updateInformation.UpdateInfo;
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception TranslateToUpdateResultList :{0}", ex.ToString()));
            }
            return result;
        }

        /// <summary>
        /// Guards against a concurrent run with the agent's running flag and delegates the work to
        /// DownloadAndInstallUpdatesAndHandleResult. On both the normal and the exception exit it
        /// clears the static IsCheckingOrInstalling flag.
        /// </summary>
        private async Task<Response> Do_DownloadAndInstallUpdates(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            DownloadAndInstallResponse result = new DownloadAndInstallResponse();

            try
            {
                var request = SerializeUtil.Serialization<DownloadAndInstallRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                // When busy, it returns the numeric "instance is running" status with an empty
                // item array and sends a progress message. Unlike the search path, no exception
                // metric is sent.
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    logger.Info(string.Format("Do_DownloadAndInstallUpdates instances is running!"));
                    result.Status = Convert.ToUInt32(ResultStatus.InstanceIsRunning).ToString();
                    result.UpdateResultItem = new ResultItem[0];
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(progressCallback , SystemUpdateAgent.MSG_TYPE.DownloadAndInstall);
                }
                else
                {
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.FootPrint.ToString();
                    // The last argument is passed as true. The tuple's Item1 is the response, and
                    // a null tuple leaves result null, so the payload below becomes null.
                    var resultThreadStatus = await _systemUpdateAgent.DownloadAndInstallUpdatesAndHandleResult(request, sessionId, clientId, progressCallback, true);
                    result = resultThreadStatus?.Item1;
                }                
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("An unknown error occurred in DownloadAndInstallUpdates Time!{0}", ex));
                // Cleared on exception as well as on the normal path. The invalid-parameter early
                // return above leaves the flag untouched.
                SystemUpdateAgent.IsCheckingOrInstalling = false;
                return null;
            }

            // ErrorCode 0 and "Succeed" hold even when the status reports a running instance; the
            // real outcome is inside the payload.
            Response dw = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };
            dw.Payload = result?.ToJson();
            dw.Type = ResponseType.RESPONSE;
            SystemUpdateAgent.IsCheckingOrInstalling = false;
            return dw;
        }

        /// <summary>
        /// Get_Scheduler
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_Scheduler(ScheduleUpdateXML.ScheduleUpdateFilterType filterType)
        {
            Response resultJObject = null;

            try
            {
                // The filter type alone decides which schedule view the agent returns; nothing
                // else differs between the two public getters.
                ScheduleResponse result = _systemUpdateAgent.SystemUpdate_GetUpdateSchedule(filterType);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Set_Scheduler
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Task<Response> Set_Scheduler(string payload)
        {
            Response resultJObject = null;

            try
            {
                // A null request short-circuits with a completed Task holding the shared
                // invalid-parameter response.
                var request = SerializeUtil.Serialization<SetScheduleRequest>.FromJson(payload);
                if (request is null)
                {
                    return Task.FromResult(InvalidParamResponse);
                }
                
                var response = _systemUpdateAgent.SystemUpdate_SetUpdateSchedule(request);
                
                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }

        /// <summary>
        /// Get_Status
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<Response> Get_Status(string payload, uint sessionId, Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                // Truly async: the agent call is awaited, and an exception after the await is
                // still caught here and turns into a null result.
                var request = SerializeUtil.Serialization<SystemUpdateStatusRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                var response = await _systemUpdateAgent.SystemUpdate_GetStatus(request, sessionId, progressCallback);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

            /// <summary>
            /// Check data folder permission
            /// </summary>
        private void CheckDataFolderPermission()
        {
            // Rewraps any failure as a plain Exception that keeps only the message text, without
            // the original type, stack or an inner exception. The constructor's catch then logs it
            // and sends the metric.
            try
            {
                _systemUpdateAgent.CheckDirectoryPermission();
            }
            catch (Exception ex)
            {
                throw new Exception("SUAddin - Exception while checking data folder permission. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Update ad policy settings
        /// </summary>
        private void UpdateADPolicySettings()
        {
            // Runs three steps in order: apply the policy, refresh the run-once scheduled task
            // status, and recreate the schedule subscription. A throw in one step skips the later
            // ones and is logged as a warning, not rethrown. It is called from the constructor and
            // from the registry-change handler.
            try
            {
                ADPolicyAgent.UpdatePolicy();
                ConfigScheduleTaskSubscription.UpdateRunOnceScheduledTaskStatus();
                _systemUpdateAgent.CreateScheduleSubscription();
            }
            catch (Exception ex)
            {
                logger.Warning($"SUAddin - Exception while updating ad policy settings. Message: {ex.Message}");
            }
        }

        #endregion Private methods
        #region RPC events

        /// <summary>
        /// Handle event of scheduled task
        /// </summary>
        /// <param name="eventArgs"></param>
        public void OnScheduleEvent(ScheduleEventArgs eventArgs)
        {
            // Skips the event entirely when the agent reports that system update is unsupported.
            // Otherwise the handler starts on the thread pool without awaiting, so this returns
            // before the work finishes and that task's exceptions are not observed here.
            if (_systemUpdateAgent.IsUnSupportSystemUpdteByHypothesis())
            {
                LogUtil.Logger.Info($"OnScheduleEvent hypothesis controls is turn off!");
                return;
            }
            LogUtil.Logger.Info($"OnScheduleEvent start!");
            LogUtil.Logger.Info("ScheduleEventArgs:" + eventArgs.TaskName);
            Task.Run(() => _systemUpdateAgent.OnScheduleEvent(eventArgs.TaskName));
        }

        public void OnRegistryChangeEvent(RegistryChangeEventArgs eventArgs)
        {
            // Drops the first path segment, the hive. "HKLM\SOFTWARE\Foo" becomes "SOFTWARE\Foo".
            // With no backslash, IndexOf gives -1, and adding 1 gives 0, so the whole path is
            // kept.
            string keyPathTemp = eventArgs.KeyPath.Substring(eventArgs.KeyPath.IndexOf('\\') + 1);
            logger.Info($"OnRegistryChangeEvent start! RegistryChangeEventArgs:{keyPathTemp}");
            // Both sides are lowered with ToLowerInvariant, so the match ignores case; only the
            // two policy keys trigger a re-apply.
            if (keyPathTemp.ToLowerInvariant() == ADPolicyAgent.strADPolicyRegistryKey.ToLowerInvariant() ||
                        keyPathTemp.ToLowerInvariant() == ADPolicyAgent.strCommercialADPolicyRegistryKey.ToLowerInvariant())
            {
                // Serializes re-applies when change notifications for both keys, or repeated ones,
                // arrive together, so the three policy steps never interleave.
                lock (registryChangeLock)
                {
                    UpdateADPolicySettings();
                }
            }

            logger.Info($"OnRegistryChangeEvent end!");
        }

        /// <summary>
        /// An instance field, but the class is a singleton, so one lock covers the whole process.
        /// </summary>
        private object registryChangeLock = new object();

        /// <summary>
        /// Handle user login event
        /// </summary>
        public void OnUserLoginEvent()
        {
            // Same hypothesis gate as OnScheduleEvent.
            if (_systemUpdateAgent.IsUnSupportSystemUpdteByHypothesis())
            {
                LogUtil.Logger.Info($"OnUserLoginEvent hypothesis controls is turn off!");
                return;
            }
            LogUtil.Logger.Info($"OnUserLoginEvent start!");
            _systemUpdateAgent.SetMetricsPreference();


            // The subscription is created synchronously before the login work starts, so it exists
            // by the time that background work runs.
            _systemUpdateAgent.CreateScheduleSubscription();


            // Fire-and-forget: the login handler runs on the thread pool, and this method does not
            // wait for it.
            Task.Run(() => _systemUpdateAgent.OnUserLoginEvent());
        }

        /// <summary>
        /// Handle thin agent launching event
        /// </summary>
        public void OnLaunchSystemUpdateAddinEvent()
        {
            // Unlike the schedule and login handlers, this one has no hypothesis gate; it
            // refreshes the metrics preference and recreates the schedule subscription.
            LogUtil.Logger.Info($"OnLaunchSystemUpdateAddinEvent start!");
            _systemUpdateAgent.SetMetricsPreference();
            
            _systemUpdateAgent.CreateScheduleSubscription();
        }

        public void OnDeviceChangeEventForDockConnection(DeviceChangeEventArgs eventArgs)
        {
            // New wrappers for each event, around a fresh RegistryHelper and the shared agent, are
            // passed to the static helper.
            var aDPolicyAgentWrapper = new ADPolicyAgentWrapper(new RegistryHelper());
            var systemUpdateAgentWrapper = new SystemUpdateAgentWrapper(_systemUpdateAgent);
            GetDockUpdatesIfConnected(aDPolicyAgentWrapper, systemUpdateAgentWrapper, eventArgs);
        }

        private static void GetDockUpdatesIfConnected(ADPolicyAgentWrapper aDPolicyAgentWrapper, SystemUpdateAgentWrapper systemUpdateAgentWrapper, DeviceChangeEventArgs eventArgs)
        {
            var deviceId = "";

            // Without a device name, deviceId stays empty and that empty id goes to the
            // supported-dock check.
            if (eventArgs.DeviceName != null && !String.IsNullOrEmpty(eventArgs.DeviceName))
            {
                // Takes the first "VID_…&PID_…" run of hex digits from the device name. For
                // "USB#VID_AB12&PID_CD34#SN01#{g}" the id is "VID_AB12&PID_CD34". With no match,
                // Value is an empty string.
                deviceId = Regex.Match(eventArgs.DeviceName, @"VID_(\d|[A-F]|[a-f])+&PID_(\d|[A-F]|[a-f])+").Value;
            }
            // Devices that fail the supported-dock check stop here, before any dock state changes
            // or auto update runs.
            if (!USBDevInfo.Instance.DeviceIsASupportedDock(deviceId))
            {
                logger.Info("DeviceName: " + eventArgs.DeviceName + ", DeviceId: " + deviceId + " is not a supported dock");
                return;
            }
            // Removal of this one device id leaves the stored identifier and found flag untouched.
            // For every other supported dock, Arrival stores the id and sets found to true, and
            // any other trigger clears them to an empty string and false.
            if (!(deviceId == "VID_17EF&PID_A38F" && eventArgs.Trigger == DeviceNotificationTrigger.Removal))
            {
                USBDevInfo.Instance.DockIdentifier = (DeviceNotificationTrigger.Arrival == eventArgs.Trigger) ? deviceId : string.Empty;
                USBDevInfo.Instance.IsDockFound = (DeviceNotificationTrigger.Arrival == eventArgs.Trigger) ? true : false;
            }

            // Devices in this list skip serial-number parsing, so SerialNumber keeps whatever was
            // stored earlier.
            var modelNameAndIdMap = new[] { "VID_17EF&PID_3083", "VID_17EF&PID_30CF", "VID_17EF&PID_30C9", "VID_17EF&PID_A387" };
            if (!modelNameAndIdMap.Contains(deviceId))
            {
                // Cuts from one character before the last "{", then keeps the text after the last
                // "#". "USB#VID_AB12&PID_CD34#SN01#{g}" becomes "USB#VID_AB12&PID_CD34#SN01" and
                // then "SN01".
                var splitDeviceName = eventArgs.DeviceName.Remove(eventArgs.DeviceName.LastIndexOf("{") - 1);
                USBDevInfo.Instance.SerialNumber = splitDeviceName.Substring(splitDeviceName.LastIndexOf("#") + 1);
            }

            logger.Info("Start Dock auto update.");
            var dockUpdateService = new DockAutoUpdate(aDPolicyAgentWrapper, logger, systemUpdateAgentWrapper);
            // Blocks this event thread until the dock auto update finishes. It runs for arrivals
            // and removals alike once the device passes the dock check.
            Task.Run(() => dockUpdateService.RunAutoUpdateAsync()).Wait();
        }

        #endregion RPC Events

        /// <summary>
        /// Ignored Updates(v2) Definition mapping with v1 Get_IgnoredUpdates
        /// </summary>
        /// <returns></returns>
        private Task<Response> Get_IgnoredUpdates()
        {
            Response resultJObject = null;
            
            try
            {
                // The ignored-update list from the agent is serialized as-is; the Task is already
                // complete when returned.
                var result = _systemUpdateAgent.GetIgnoredUpdates();

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return Task.FromResult(resultJObject);
        }
        
        /// <summary>
        /// Public and truly async. It forwards whatever callback it receives, but the
        /// GetFreeDiskSpace handler always passes null.
        /// </summary>
        public async Task<Response> Get_FreeDiskSpace(Action<Response> progressCallback = null)
        {
            Response resultJObject = null;

            try
            {
                var result = await _systemUpdateAgent.GetFreeDiskSpace(progressCallback);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception. ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        ///  SetIgnoredUpdates Definition mapping with v1 Get_IgnoredUpdates
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private Response Set_IgnoredUpdates(string payload)
        {
            Response resultJObject = null;
            
            try
            {
                // A null request returns the shared invalid-parameter response before the agent's
                // ignored list is changed.
                var request = SerializeUtil.Serialization<SetIgnoredUpdateRequest>.FromJson(payload);
                if (request is null)
                {
                    return InvalidParamResponse;
                }

                var response = _systemUpdateAgent.SetIgnoredUpdates(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Got exception with ({payload}). ErrMsg: {ex.Message}");
            }

            return resultJObject;
        }

        /// <summary>
        /// Send exception metric of request responder
        /// </summary>
        /// <param name="reason"></param>
        public void SendRequestReponderExceptionMetric(string reason)
        {
            // Tags the metric with type "RequestReponder" and passes the reason text through
            // unchanged; the constructor uses it to report setup failures.
            NewMetricCollection.Exception(new ExceptionEventTaskParams()
            {
                ExceptionInfo = reason,
                ExceptionType = "RequestReponder"
            });
        }

        /// <summary>
        /// DoAutoUpdate
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response DoAutoUpdate(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            AutoUpdateRequest autoUpdateRequest = null;
            Response resultJObject = null;
            try
            {
                // A null or empty payload skips deserialization and leads to the invalid-parameter
                // response. The same guard appears in GetGroupPolicyInfo and DoRollbackUpdate.
                if (!String.IsNullOrEmpty(payload))
                {
                    autoUpdateRequest = SerializeUtil.Serialization<AutoUpdateRequest>.FromJson(payload);
                }

                if (null == autoUpdateRequest)
                {
                    return InvalidParamResponse;
                }

                // Unlike most handlers, this one forwards the caller's client id to the agent with
                // the request.
                var autoUpdateResponse = _systemUpdateAgent.SystemUpdate_DoAutoUpdate(autoUpdateRequest, clientId);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = autoUpdateResponse.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                // Logs the whole exception, stack included, and returns null.
                LogUtil.Logger.Error($"DoAutoUpdate exception : {ex}");
            }
            return resultJObject;
        }

        /// <summary>
        /// GetGroupPolicyInfo
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response GetGroupPolicyInfo(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            GroupPolicyInfoRequest request = null;
            Response resultJObject = null;
            try
            {
                // An empty payload is rejected as invalid before the deserializer ever runs.
                if (!String.IsNullOrEmpty(payload))
                {
                    request = SerializeUtil.Serialization<GroupPolicyInfoRequest>.FromJson(payload);
                }

                if (null == request)
                {
                    return InvalidParamResponse;
                }
                var response = _systemUpdateAgent.SystemUpdate_GetGroupPolicyInfo(request);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetGroupPolicyInfo exception : {ex}");
            }

            return resultJObject;
        }

        /// <summary>
        /// DoRollbackUpdate
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="sessionId"></param>
        /// <param name="clientId"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public Response DoRollbackUpdate(string payload, uint sessionId, string clientId, Action<Response> progressCallback = null)
        {
            RollbackUpdateRequest rollbackUpdateRequest = null;
            Response resultJObject = null;
            try
            {
                if (!String.IsNullOrEmpty(payload))
                {
                    rollbackUpdateRequest = SerializeUtil.Serialization<RollbackUpdateRequest>.FromJson(payload);
                }

                if (null == rollbackUpdateRequest)
                {
                    return InvalidParamResponse;
                }

                // The agent performs the rollback synchronously, and its reply becomes the JSON
                // payload of a success response.
                var rollbackUpdateResponse = _systemUpdateAgent.SystemUpdate_DoRollbackUpdate(rollbackUpdateRequest);

                resultJObject = new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = rollbackUpdateResponse.ToJson(),
                    Type = ResponseType.RESPONSE
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"DoRollbackUpdate exception : {ex}");
            }
            return resultJObject;
        }
    }
}
