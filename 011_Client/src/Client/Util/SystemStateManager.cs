using System;
using System.IO;
using Tvsu.Environment;

namespace Tvsu.Util
{
    /// <summary>
    /// Tells whether the machine has restarted since the engine last recorded its update task list, that is since
    /// the installation that asked for the restart.
    /// </summary>
    public class SystemStateManager
    {
        private const string UPDATE_TASK_LIST = "session\\UpdateTaskList.xml";

        public static bool IsSystemRestarted()
        {
            string taskList = EnvironmentManager.GetAppDataFolder() + UPDATE_TASK_LIST;
            return File.Exists(taskList) && File.GetLastWriteTime(taskList) < BootTime;
        }

        /// <summary>
        /// When the machine started: now less the milliseconds the system has been running
        /// </summary>
        private static DateTime BootTime
        {
            get { return DateTime.Now.AddMilliseconds(-(double)unchecked((uint)System.Environment.TickCount)); }
        }
    }
}
