/*
 * Exposes a SystemUpdateAgent through ISystemUpdateAgentWrapper, so callers can be given another
 * implementation. Each method forwards to the agent method of the same purpose. It fills in fixed
 * values for the agent's extra parameters and reorders arguments where the signatures differ. The
 * wrapper keeps no state beyond the agent it was given.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Tvsu.Logic.ProgressThread;
using Telrevex.Util.Enum;
using static Evritra.Vantage.SystemUpdateAddin.SystemUpdateAgent;

namespace Evritra.Vantage.SystemUpdateAddin
{

    public class SystemUpdateAgentWrapper : ISystemUpdateAgentWrapper
    {
        private readonly SystemUpdateAgent _systemUpdateAgent;
        public SystemUpdateAgentWrapper(SystemUpdateAgent systemUpdateAgent)
        {
            _systemUpdateAgent = systemUpdateAgent;
        }
        public PayloadTypes.DockInfoResponse GetDockInfo(string payload = "")
        {
            return _systemUpdateAgent.GetDockInfo(payload);
        }

        public Task SearchAndDownloadInstallUpdates(ExecuteType executeType, string DockId)
        {
            // Runs as a dock attach event with the given execute type and dock id, fixed flags,
            // and null for the optional arguments.
            return _systemUpdateAgent.SearchAndDownloadInstallUpdates(executeType, DockId, false, null, null, null, false, TriggerType.DockAttachEvent, true, false);
        }

        public Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> SystemUpdate_DownloadAndInstallUpdates(DownloadAndInstallRequest requestXml, uint sessionId, string clientId, Action<Response> intermediateResponseFunction)
        {
            // The agent takes the progress callback first, then the request, client id and session
            // id, with null for its last argument.
            return _systemUpdateAgent.DownloadAndInstallUpdates(intermediateResponseFunction, requestXml, clientId, sessionId, null);
        }

        public Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Action<Response> intermediateResponseFunction, bool forDockFirmware = false)
        {
            // Always queries as ExecuteType.Manual, with both trailing flags set to true.
            return _systemUpdateAgent.SystemUpdate_GetAvailableUpdates(requestXml, intermediateResponseFunction, ExecuteType.Manual, true, true);
        }

        public void Set_IsInstancesRunning(bool isInstancesRunning)
        {
            _systemUpdateAgent.Set_IsInstancesRunning(isInstancesRunning);
        }
        public bool Get_IsInstancesRunning()
        {
            return _systemUpdateAgent.Get_IsInstancesRunning();
        }
        public void CancelKeepAlive()
        {
            _systemUpdateAgent.CancelKeepAlive();
        }
        public Task CheckUpdateTasklist()
        {
            // Passes null as the agent's only argument.
            return _systemUpdateAgent.CheckUpdateTasklist(null);
        }
        public void RemoveInstalledLastTimePackage(UpdateInformationResponse result, Dictionary<string, Tvsu.UpdateHistory.DetailedUpdateHistory> history)
        {
            _systemUpdateAgent.RemoveInstalledLastTimePackage(result, history);
        }
    }
}
