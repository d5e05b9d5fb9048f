/*
 * Looks up the auto-update scheduled task, kept in a fixed folder under a fixed name, in two ways.
 * GetAutoUpdateTask reads it through the managed TaskService and copies a few fields into a
 * TaskWrapper, while GetAutoUpdateTaskSchedule and IsExists delegate to
 * ConfigScheduledTask.Tool_Schedule and return its registered-task interface.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// Snapshot of a task's name, enabled flag, next run time and first trigger, detached from the
    /// task service.
    /// </summary>
    public class TaskWrapper
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public DateTime NextRunTime { get; set; }
        /// <summary>
        /// Holds only the first trigger of the definition, or null when there is none.
        /// </summary>
        public Trigger Trigger { get; set; }

        public TaskWrapper()
        {
        }
    }

    public class Tool_ScheduleWrapper : ITool_ScheduleWrapper
    {
        public TaskScheduler.IRegisteredTaskCollection GetAllTasks(string scheduleTaskPath)
        {
            return ConfigScheduledTask.Tool_Schedule.GetAllTasks(scheduleTaskPath);
        }

        public TaskWrapper GetAutoUpdateTask()
        {
            TaskWrapper task = null;
            // Any exception in the lookup is swallowed, so callers get null whenever the task
            // cannot be read and must check for it.
            try
            {
                using (TaskFolder td = TaskService.Instance.GetFolder(@"\Evritra\Vantage\Schedule"))
                {
                    Task regTask = null;
                    {
                        regTask = td.Tasks["ZenviDex_WeeklyTask"];

                        task = new TaskWrapper
                        {
                            Name = regTask.Name,
                            Enabled = regTask.Enabled,
                            NextRunTime = regTask.NextRunTime,
                            Trigger = regTask.Definition?.Triggers?.FirstOrDefault()
                        };
                    }
                }
            }
            catch
            {
            }

            return task;
        }

        public TaskScheduler.IRegisteredTask GetAutoUpdateTaskSchedule()
        {
            TaskScheduler.IRegisteredTask currentTask = null;

            // Returns null when the task does not exist or no entry in the folder carries its
            // name.
            if (IsExists("ZenviDex_WeeklyTask", @"\Evritra\Vantage\Schedule"))
            {
                var scheduleTaskPath = @"\Evritra\Vantage\Schedule";

                var scheduleTasks = GetAllTasks(scheduleTaskPath);

                if (scheduleTasks != null)
                {
                    // The loop runs from 1 through Count because the task collection uses 1-based
                    // indexing; the first name match ends the search.
                    for (int i = 1; i <= scheduleTasks.Count; ++i)
                    {
                        var task = scheduleTasks[i];

                        if (task.Name.Equals("ZenviDex_WeeklyTask"))
                        {
                            currentTask = task;
                            break;
                        }
                    }
                }
            }
            return currentTask;
        }

        public bool IsExists(string taskName, string path)
        {
            return ConfigScheduledTask.Tool_Schedule.IsExists(taskName, path);
        }
    }
}
