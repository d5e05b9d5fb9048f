/*
 * Turns string commands into scheduled-task operations. Execute upper-cases args[0] and picks a
 * case; each case either registers or unregisters a named task through EventHelper, or passes a
 * flag to ConfigScheduledTask.Execute. The registration helpers build a ScheduleSubscription with
 * one trigger. Only when RegisterEvent returns 0 do they call UpdateScheduleTaskConditions on the
 * task's path, and in some cases write a registry flag or sync the run-once status. The interface
 * methods follow the same route, with EnableAutoUpdateTaskSchedule going back through Execute, and
 * parsed arguments are kept in static fields shared by all callers.
 */
using ConfigScheduledTask;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System;
using System.Linq;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.Vantage.SystemUpdateAddin;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Telrevex.Util;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public class ConfigScheduleTaskSubscription : IConfigScheduleTaskSubscription
    {
        /// <summary>
        /// Static, so the last parsed values persist between calls and are shared by every
        /// instance; each command case overwrites only the fields it reads.
        /// </summary>
        static string strDate = string.Empty;
        static string strTime = string.Empty;
        static string strEnabled = string.Empty;
        static string strParameter = string.Empty;
        /// <summary>
        /// Command keywords are matched against the upper-cased first argument; the other commands
        /// in Execute are written as inline literals.
        /// </summary>
        public const string CREATEWEEK = "CREATEWEEK";
        public const string DISABLE = "DISABLE";
        public const string ENABLE = "ENABLE";
        public const string CREATE_PENDING_ONCE = "CREATE_PENDING_ONCE";
        public const string DELETE_PENDING_ONCE = "DELETE_PENDING_ONCE";

        /// <summary>
        /// Folder prefix joined with a task name to form the full task path given to
        /// UpdateScheduleTaskConditions, e.g. ScheduleTaskPath + DeferTaskName.
        /// </summary>
        private const string ScheduleTaskPath = @"Evritra\Vantage\Schedule\";

        /// <summary>
        /// Task names are public static and not readonly, so any code can change them at runtime;
        /// PendingUpdateOnceTaskPath is computed once at type initialization and won't follow a
        /// later change to PendingUpdateOnceTaskName.
        /// </summary>
        public static string WeeklyTaskName = "ZenviDex_WeeklyTask";
        public static string DeferTaskName = "ZenviDex_DeferTask";
        public static string OnceTaskName = "ZenviDex_TVSUUpdateTask_Once";
        public static string PendingUpdateOnceTaskName = "ZenviDex_PendingUpdateTask_Once";
        public static string PendingUpdateOnceTaskPath = ScheduleTaskPath + PendingUpdateOnceTaskName;
        /// <summary>
        /// Instance entry point that hands everything to the static Execute.
        /// </summary>
        public void Run(string[] args)
        {
            Execute(args);
        }

        private static string appDataFoler = string.Empty;
        /// <summary>
        /// Builds the session folder path under CommonApplicationData on the first call and returns
        /// the cached string afterwards; the null/empty check decides whether to recompute it.
        /// </summary>
        public static string GetAppDataFolder()
        {
            if (appDataFoler != null && appDataFoler != string.Empty)
            {
                return appDataFoler;
            }

            appDataFoler = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "AddinData", "ZenviDex", "session");
            return appDataFoler;
        }

        public static void Execute(string[] args)
        {
            // The session folder is ensured before args are looked at, so even a call with null or
            // empty args creates it.
            if (!Directory.Exists(GetAppDataFolder()))
            {
                Directory.CreateDirectory(GetAppDataFolder());
            }

            if (args != null)
            {
                Logger.Info("ConfigScheduleTaskSubscription Execute args: " + string.Join(", ", args));
            }

            // Null or empty args do nothing beyond the folder check and logging; an unrecognised
            // command also falls through the switch with no effect.
            if (args != null && args.Length >= 1)
            {
                // ToUpper makes commands case-insensitive, e.g. "createonce" matches "CREATEONCE".
                string command = args[0].ToUpper();

                switch (command)
                {
                    case CREATEWEEK:
                        {
                            // CREATEWEEK needs at least four entries (command, time, day, enabled
                            // flag); fewer raise IndexOutOfRangeException, which Execute does not
                            // catch.
                            strTime = args[1];
                            strDate = args[2];
                            strEnabled = args[3];
                            CreateWeeklyScheduleTask(strTime, strDate, strEnabled);
                            return;
                        }
                    case "CREATEONCE":
                        {
                            // CREATEONCE, CREATE_PENDING_ONCE and CREATEDEFER each read args[1] as
                            // the trigger time, so they need at least two entries.
                            strTime = args[1];
                            CreateOnceScheduleTask(strTime);
                            return;
                        }
                    case CREATE_PENDING_ONCE:
                        {
                            strTime = args[1];
                            CreatePendingUpdateOnceScheduleTask(strTime);
                            return;
                        }
                    case DELETE_PENDING_ONCE:
                        {
                            DeleteScheduleTask(PendingUpdateOnceTaskName);
                            return;
                        }
                    case "CREATEDEFER":
                        {
                            strTime = args[1];
                            CreateDeferScheduleTask(strTime);
                            return;
                        }
                    case "DELETEDEFER":
                        {
                            DeleteScheduleTask(DeferTaskName);
                            return;
                        }
                    case "DELETEONCE":
                        {
                            DeleteScheduleTask(OnceTaskName);
                            return;
                        }
                    case DISABLE:
                        {
                            DisableScheduler();
                            return;
                        }
                    case ENABLE:
                        {
                            EnableScheduler();
                            return;
                        }
                }

            }
        }

        /// <summary>
        /// Sends the single ENABLE keyword to ConfigScheduledTask.Execute; DisableScheduler does
        /// the same with DISABLE.
        /// </summary>
        private static void EnableScheduler()
        {
            // Enable Scheduler
            string[] parameters = { ENABLE };
            ConfigScheduledTask.ConfigScheduledTask.Execute(parameters);
        }
        private static void DisableScheduler()
        {
            // Disable Scheduler
            string[] parameters = { DISABLE };
            ConfigScheduledTask.ConfigScheduledTask.Execute(parameters);
        }

        private static void DeleteScheduleTask(string taskName)
        {
            // Unregisters by task name with one default trigger; any exception is logged at Info
            // level and swallowed, so a failed unregister never reaches the caller.
            try
            {
                // Unregister schedule task
                EventHelper.UnRegisterEvent(new ScheduleSubArgs
                {
                    Schedules = new ScheduleSubscription[]
                    {
                        new ScheduleSubscription()
                        {
                            TaskName = taskName,
                            Triggers = new ScheduleTrigger[] { new ScheduleTrigger() }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Info(string.Format("Exception while handling DeleteScheduleTask:  \r\n exception info:{0}", ex.ToString()));
            }
        }

        private static void CreateDeferScheduleTask(string strTime)
        {
            // Register schedule task

            ScheduleSubscription scheduleSubscription = new ScheduleSubscription();
            scheduleSubscription.TaskName = DeferTaskName;
            scheduleSubscription.Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime, "00:00:00") };

            int result = EventHelper.RegisterEvent(scheduleSubscription);
            // A return of 0 is treated as success; any other value skips the condition update
            // silently, unlike the weekly path, which logs the code.
            if (result == 0)
            {
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleTaskPath + DeferTaskName, true, true, true); 
            }
        }

        private static void CreateOnceScheduleTask(string strTime)
        {
            // Register schedule task

            ScheduleSubscription scheduleSubscription = new ScheduleSubscription();
            scheduleSubscription.TaskName = OnceTaskName;
            scheduleSubscription.Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime, "00:00:00") };

            int result = EventHelper.RegisterEvent(scheduleSubscription);
            if (result == 0)
            {
                var registryHelper = new RegistryHelper();
                // Records in HKLM that the once task was created; this is written only after a
                // successful registration.
                registryHelper.WriteValue(@"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\scheduler", "OnceTaskCreated", "True", false, RegistryValueType.REG_SZ);

                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleTaskPath + OnceTaskName, true, true, true);
                // Besides the new once task, the weekly task's conditions are reapplied too, and
                // then the run-once state is synced.
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleTaskPath + WeeklyTaskName, true, true, true);

                UpdateRunOnceScheduledTaskStatus();
            }
        }

        private static void CreatePendingUpdateOnceScheduleTask(string strTime)
        {
            // Register schedule task
            ScheduleSubscription scheduleSubscription = new ScheduleSubscription();
            scheduleSubscription.TaskName = PendingUpdateOnceTaskName;
            scheduleSubscription.Triggers = new ScheduleTrigger[] { ScheduleTrigger.CreateDailyTrigger(strTime, "00:00:00") };

            int result = EventHelper.RegisterEvent(scheduleSubscription);
            if (result == 0)
            {
                // The pending-update task gets a different condition set (false, false, true) from
                // every other task here, and uses the precomputed PendingUpdateOnceTaskPath.
                ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(PendingUpdateOnceTaskPath, false, false, true);
            }
        }

        /// <summary>
        /// Does nothing unless EnvironmentUtilities.IsVantageLEInstalled is true; it then sends
        /// DISABLERUNONCE or ENABLERUNONCE to ConfigScheduledTask.Execute, depending on
        /// SystemUpdateAgent.IsRunOnceTaskDisabled.
        /// </summary>
        public static void UpdateRunOnceScheduledTaskStatus()
        {
            if (EnvironmentUtilities.IsVantageLEInstalled())
            {
                var disabledRunOnce = SystemUpdateAgent.IsRunOnceTaskDisabled();
                string[] parameters;

                if (disabledRunOnce)
                {
                    parameters = new string[] { "DISABLERUNONCE" };
                }
                else
                {
                    parameters = new string[] { "ENABLERUNONCE" };
                }
                ConfigScheduledTask.ConfigScheduledTask.Execute(parameters);
            }
        }

        private static void CreateWeeklyScheduleTask(string strTime, string strDate, string strEnabled)
        {
            // Register for weekly schedule task

            DaysOfWeek days = DaysOfWeek.Monday;
            // Case-insensitive parse of the day name, e.g. "friday" gives Friday; the bool result
            // is ignored, and on failure TryParse sets days to the zero value of DaysOfWeek rather
            // than keeping the Monday assigned above.
            Enum.TryParse(strDate, true, out days);

            ScheduleSubscription scheduleSubscription = new ScheduleSubscription();
            scheduleSubscription.TaskName = WeeklyTaskName;
            scheduleSubscription.Triggers = new ScheduleTrigger[]
            {
                ScheduleTrigger.CreateWeeklyTrigger(strTime, "00:00:00", days, 1)
            };

            int result = EventHelper.RegisterEvent(scheduleSubscription);
            if (result == 0)
            {
                // Disable Scheduler
                if (strEnabled.ToLowerInvariant() == "false")
                {
                    string[] parameters = { DISABLE };
                    ConfigScheduledTask.ConfigScheduledTask.Execute(parameters);
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleTaskPath + WeeklyTaskName, true, true, true);

                }
                else
                {
                    string[] parameters = { ENABLE };
                    ConfigScheduledTask.ConfigScheduledTask.Execute(parameters);
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleTaskPath + WeeklyTaskName, true, true, true);
                }
            }
            else
            {
                // A non-zero registration result is logged with its code, and the scheduler state
                // is left untouched.
                Logger.Error("Subscribe schedule event got error:" + result.ToString());
            }
        }

        #region IConfigScheduleTaskSubscription
        public void EnableAutoUpdateTaskSchedule(bool isEnabled = true)
        {
            // Goes through Execute, so the session folder check and argument logging run as well.
            var command = isEnabled ? ENABLE : DISABLE;
            Execute(new string[] { command });
        }
        
        /// <summary>
        /// Registers the caller's trigger under the weekly task name and returns the EventHelper
        /// result, with 0 meaning success; conditions are applied to
        /// ScheduleUpdateBaseAgent.ScheduleTaskFullPath, not to a path built from WeeklyTaskName.
        /// </summary>
        public int CreateAutoUpdateTaskSchedule(ScheduleTrigger scheduleTrigger, bool isEnabled)
        {
            // Register schedule trigger
            ScheduleSubscription scheduleSubscription = new ScheduleSubscription();
            scheduleSubscription.TaskName = WeeklyTaskName;
            scheduleSubscription.Triggers = new ScheduleTrigger[] { scheduleTrigger };
            var result = EventHelper.RegisterEvent(scheduleSubscription);

            if (result == 0)
            {
                // The flag only chooses ENABLE or DISABLE; the condition update is the same either
                // way.
                if (isEnabled)
                {
                    EnableAutoUpdateTaskSchedule(true);
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleUpdateBaseAgent.ScheduleTaskFullPath, true, true, true);
                }
                else
                {
                    EnableAutoUpdateTaskSchedule(false);
                    ConfigScheduledTask.ConfigScheduledTask.UpdateScheduleTaskConditions(ScheduleUpdateBaseAgent.ScheduleTaskFullPath, true, true, true);
                }
            }
            else
            {
                Logger.Error("Subscribe schedule event got error:" + result.ToString());
            }
            return result;
        }
        #endregion
    }
}
