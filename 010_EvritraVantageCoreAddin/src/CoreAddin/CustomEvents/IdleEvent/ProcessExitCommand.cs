/*
 * Handles an idle request from a caller process by moving BleAdsFsm to Idle. The caller is
 * accepted only if its executable lies under this assembly's folder, and the code then watches for
 * that process to exit. An accepted request raises EnterIdle. When the process exits, the machine
 * moves to Busy and ExitIdle is raised.
 */
using System;
using System.Diagnostics;
using System.IO;
using Evritra.Vantage.CoreAddin.CustomEvents.BleAdsChangeEvent.FSM;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace Evritra.Vantage.CoreAddin.CustomEvents.IdleEvent
{
    public class ProcessExitCommand
    {
        public static EventHandler EnterIdle;

        public static EventHandler ExitIdle;

        public static Response Handle(Request res, Action<Response> progressCallback)
        {
            try
            {
                // The Idle trigger fires before the caller is checked, so rejected or failing
                // requests still change the state machine.
                BleAdsFsm.Instance.Fire(IdleStateTriggers.Idle);
                var processId = Convert.ToInt32(res.CallerPid);
                if (IsAllowedProcess(processId))
                {
                    var process = Process.GetProcessById(processId);
                    process.EnableRaisingEvents = true;
                    // Each accepted request attaches a handler to a new Process object for that
                    // pid.
                    process.Exited += Process_Exited;
                    EnterIdle?.Invoke(null, null);

                    return new Response
                        {ErrorCode = (int) Response.ProcessExitResponse.Success, ErrorDesc = "Succeed"};
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Exception while monitor process:{res.CallerPid}, error: {e.Message}");
            }

            // Reached for a caller outside the folder, a process that is not running, an
            // unparsable CallerPid, or any other exception.
            return new Response
                {ErrorCode = (int) Response.ProcessExitResponse.IdleEventProcessNotInWhiteListOrNotRunning, ErrorDesc = "Failed"};
        }

        private static bool IsAllowedProcess(int pid)
        {
            var filePath = ProcessHelper.GetProcessFullPath(pid);
            var x64Folder = Path.GetDirectoryName(typeof(ProcessExitCommand).Assembly.Location);
            // Compares full-path prefixes: with the assembly in C:\App, a caller at
            // C:\App\x64\tool.exe passes and one at C:\Other\tool.exe fails.
            return x64Folder != null && Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(x64Folder));
        }

        private static void Process_Exited(object sender, EventArgs e)
        {
            Logger.Trace("Exit Idle!");
            BleAdsFsm.Instance.Fire(IdleStateTriggers.Busy);
            ExitIdle?.Invoke(null, null);
        }
    }
}
