/*
 * Looks up registered tasks in one Task Scheduler folder through the COM scheduler API.
 * GetAllTasks connects to the local service and returns the folder's tasks, hidden ones included.
 * IsExists scans that list for an exact name. Any failure in GetAllTasks yields null, which
 * IsExists reports as not found.
 */
using System;
using TaskScheduler;

namespace ConfigScheduledTask
{
    public class Tool_Schedule
    {
        public static IRegisteredTaskCollection GetAllTasks(string path)
        {
            IRegisteredTaskCollection tasks = null;
            try
            {
                TaskSchedulerClass taskServiceSvr = new TaskSchedulerClass();
                // Passing null for every argument connects to the local machine with the current
                // user's credentials.
                taskServiceSvr.Connect(null, null, null, null);

                ITaskFolder taskFolder = taskServiceSvr.GetFolder(path);
                if (taskFolder != null)
                {
                    // The hidden flag makes tasks marked hidden appear in the list as well.
                    tasks = taskFolder.GetTasks((int)_TASK_ENUM_FLAGS.TASK_ENUM_HIDDEN);
                }
            }
            catch
            {

            }

            // Stays null if connecting, opening the folder or listing the tasks throws, because
            // the empty catch above swallows the exception.
            return tasks;
        }

        public static bool IsExists(string taskName, string path)
        {
            bool result = false;
            IRegisteredTaskCollection allTasks = GetAllTasks(path);
            if (allTasks == null)
            {
                return false;
            }
            // The COM task collection is indexed from 1, so the loop runs from 1 through Count
            // inclusive; string.Equals compares ordinally and case-sensitively.
            for (int i = 1; i <= allTasks.Count; i++)
            {
                if (allTasks[i].Name.Equals(taskName))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
