/*
 * Keeps a Task Scheduler task that runs IdleScheduleEventAction.exe whenever the machine goes
 * idle. The constructor works out the executable's path from the assembly folder and the process
 * architecture. RegisterIdleScheduleTask builds the task only when Exists finds no matching one,
 * and CreateTask registers it in a fixed task folder, creating that folder if needed. DeleteTask
 * removes the task by name. Failures are logged and never thrown to callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.CoreAddin.CustomEvents.IdleEvent
{
    public class SchedulerEventHelper
    {
        private const string DefaultPath = @"\Lenovo\Vantage\Schedule";

        private const string DefaultUserId = "NT AUTHORITY\\NetworkService";
        private const string EvritraGroup = "Evritra Group Ltd.";

        private static readonly Lazy<SchedulerEventHelper> InstanceLazy =
            new Lazy<SchedulerEventHelper>(() => new SchedulerEventHelper());

        /// <summary>
        /// Static, yet set by the public constructor, so each new instance rewrites it.
        /// </summary>
        private static string _scheduleActionPath;

        public SchedulerEventHelper()
        {
            var x64Folder = GetArchitecture();

            var codeFolder = Path.GetDirectoryName(typeof(SchedulerEventHelper).Assembly.Location);

            // With the assembly in C:\App and an ARM64 process, this gives
            // C:\App\ARM64\IdleScheduleEventAction.exe.
            _scheduleActionPath = Path.Combine(codeFolder + @"\" + x64Folder, "IdleScheduleEventAction.exe");
        }

        public static SchedulerEventHelper Instance => InstanceLazy.Value;

        public void RegisterIdleScheduleTask(string taskName)
        {
            try
            {
                if (Exists(taskName)) return;

                using (var td = TaskService.Instance.NewTask())
                {
                    // The task runs as the network service account.
                    td.Principal.UserId = DefaultUserId;
                    td.RegistrationInfo.Author = EvritraGroup;
                    // Battery and network state neither block nor stop the task; it stops when
                    // idle ends and starts again when idle resumes.
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.StartWhenAvailable = true;
                    td.Settings.RunOnlyIfNetworkAvailable = false;
                    td.Settings.IdleSettings.StopOnIdleEnd = true;
                    td.Settings.IdleSettings.RestartOnIdle = true;
                    // This IdleTrigger is the Task Scheduler trigger class, not the IdleEvent enum
                    // of the same name.
                    td.Triggers.Add(new IdleTrigger());
                    td.Actions.Add(new ExecAction(_scheduleActionPath));
                    CreateTask(taskName, td);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Returns true even when the folder is missing, since a null folder skips the delete; it
        /// returns false only after a logged exception.
        /// </summary>
        public bool DeleteTask(string taskName)
        {
            try
            {
                using (var folder = TaskService.Instance.GetFolder(DefaultPath))
                {
                    folder?.DeleteTask(taskName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Any architecture other than ARM64, including x86, falls back to x64.
        /// </summary>
        private string GetArchitecture()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64:
                    return "x64";

                case Architecture.Arm64:
                    return "ARM64";

                default:
                    return "x64";
            }
        }

        private void CreateTask(string taskName, TaskDefinition td)
        {
            try
            {
                // Uses the existing folder, or creates it under the root folder when the lookup
                // gives null.
                var f1 = TaskService.Instance.GetFolder(DefaultPath)
                         ?? TaskService.Instance?.RootFolder?.CreateFolder(DefaultPath);
                using (var f = f1)
                {
                    // The Task returned by registration is disposed at once; only the registration
                    // itself matters.
                    if (f != null)
                        using (f.RegisterTaskDefinition(taskName, td))
                        {
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only for a task at the expected path that has at least one idle trigger and
        /// an Execute action whose full path matches _scheduleActionPath. A task with a stale path
        /// gives false, so registration runs again under the same name.
        /// </summary>
        private bool Exists(string taskName)
        {
            try
            {
                using (var task = TaskService.Instance.GetTask($@"{DefaultPath}\{taskName}"))
                {
                    if (task != null)
                    {
                        // All over an empty trigger list is true, so a task with no triggers also
                        // counts as missing.
                        if (task.Definition.Triggers.All(trigger =>
                            trigger.TriggerType != TaskTriggerType.Idle))
                            // no Idle triggers
                            return false;
                        // check whether scheduling action is the one we registered
                        foreach (var taskAction in task.Definition.Actions)
                            if (taskAction.ActionType == TaskActionType.Execute)
                            {
                                var path = ((ExecAction) taskAction).Path;
                                // The comparison is ordinal and case-sensitive, applied after
                                // full-path normalisation.
                                if (Path.GetFullPath(_scheduleActionPath)
                                    .Equals(Path.GetFullPath(path)))
                                    return true;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return false;
        }
    }
}
