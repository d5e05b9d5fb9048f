/*
 * Decides whether the automatic update task should move so that it does not run inside the Windows
 * Update active hours. GetChangeSchedulerTime reads the active-hour range from the registry
 * through GetActiveHourSetting, which tries the 64-bit view and then the 32-bit view. It compares
 * that range with the hour of the task's next run, taken from the schedule wrapper. It returns
 * whether to move the task, a start and end hour for the new window, and whether a day must be
 * added; read failures are logged and leave the defaults.
 */
using System;
using Evritra.VantageService.Utilities.RegistryUtil;
using Tvsu.Util.Log;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public class ScheduleUpdateActiveHours : IScheduleUpdateActiveHours
    {
        /// <summary>
        /// Registry location where Windows Update keeps the active-hour start and end, read as
        /// strings and parsed to whole hours.
        /// </summary>
        public const string ACTIVE_HOURS_REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        public const string ACTIVE_HOURS_START_REG_KEY = "ActiveHoursStart";
        public const string ACTIVE_HOURS_END_REG_KEY = "ActiveHoursEnd";

        private readonly IRegistryQuery _RegistryQuery;
        private readonly ITool_ScheduleWrapper _Tool_Schedule;
        private readonly ITvsuLogger _Logger;

        public ScheduleUpdateActiveHours(IRegistryQuery registryQuery,
                                        ITool_ScheduleWrapper tool_ScheduleWrapper,
                                        ITvsuLogger logger)
        {
            _RegistryQuery = registryQuery;
            _Tool_Schedule = tool_ScheduleWrapper;
            _Logger = logger;
        }

        public ScheduleUpdateActiveHoursResult GetChangeSchedulerTime()
        {
            // Defaults returned when no change is needed or reading fails: false, -1, -1, false.
            bool needChangeSchedulerTime = false;
            bool addDay = false;
            int modifiedHourStart = -1;
            int modifiedHourEnd = -1;

            try
            {
                //regHourStart, regHourEnd are between 0-24
                GetWindowsActiveHourSettingResult result = GetActiveHourSetting();
                if (result.Success)
                {
                    int regHourStart = result.ActiveHourStart;
                    int regHourEnd = result.ActiveHourEnd;
                    int scheduleHour = GetScheduleTaskHour(); // if no schedule task then return int.MinValue

                    // Range inside one day, e.g. 8 to 17: a task at 10, or no task, gives a new
                    // window of 17 to 24 on the same day. Because && binds tighter than ||, the
                    // test below means no task, or a real hour inside [start, end).
                    if (regHourStart < regHourEnd)
                    {
                        if (scheduleHour == int.MinValue || scheduleHour >= 0 && scheduleHour >= regHourStart && scheduleHour < regHourEnd)
                        {
                            needChangeSchedulerTime = true;
                            modifiedHourStart = regHourEnd;
                            modifiedHourEnd = 24;
                        }
                    }
                    else if (regHourStart > regHourEnd)
                    {
                        if (scheduleHour == int.MinValue || scheduleHour >= 0 && (scheduleHour >= regHourStart || scheduleHour < regHourEnd))
                        {
                            // A task at or after the start, e.g. 23, sits before midnight, so the
                            // free window falls on the next day; with no task, int.MinValue fails
                            // this test and AddDay stays false.
                            if (scheduleHour >= regHourStart)
                            {
                                addDay = true;
                            }
                            needChangeSchedulerTime = true;
                            modifiedHourStart = regHourEnd;
                            modifiedHourEnd = regHourStart;
                        }
                    }
                    else //regHourStart == regHourEnd
                    {
                        // Equal start and end, e.g. both 8: a task at 8 or later, or no task,
                        // gives start 8 and end 7 with AddDay set, while a task before 8 is left
                        // alone.
                        if (scheduleHour == int.MinValue || scheduleHour >= 0 && (scheduleHour >= regHourStart))
                        {
                            needChangeSchedulerTime = true;
                            addDay = true;
                            modifiedHourStart = regHourEnd;
                            modifiedHourEnd = regHourStart - 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading the task end here and return the defaults, because
                // registry errors are already caught inside GetActiveHourSetting.
                _Logger.Info($"NeedChangeSchedulerTime got exception:{ex.Message}");
            }

            return new ScheduleUpdateActiveHoursResult(needChangeSchedulerTime, modifiedHourStart, modifiedHourEnd, addDay);
        }

        public GetWindowsActiveHourSettingResult GetActiveHourSetting()
        {
            GetWindowsActiveHourSettingResult result = new GetWindowsActiveHourSettingResult();

            try
            {
                // The 64-bit registry view is tried first, and the 32-bit view only when that
                // yields no usable values; if either read throws, the result returned has Success
                // false.
                result = GetWindowsActiveHourSetting(true);
                if (!result.Success)
                {
                    result = GetWindowsActiveHourSetting(false);
                }
            }
            catch (Exception ex)
            {
                _Logger.Info($"Get windows active hour setting got exception:{ex.Message}");
            }

            return result;
        }

        private GetWindowsActiveHourSettingResult GetWindowsActiveHourSetting(bool view64)
        {
            GetWindowsActiveHourSettingResult result = new GetWindowsActiveHourSettingResult();

            string activeHourStart = _RegistryQuery.QueryValue(ACTIVE_HOURS_REG_PATH, ACTIVE_HOURS_START_REG_KEY, view64);
            string activeHourEnd = _RegistryQuery.QueryValue(ACTIVE_HOURS_REG_PATH, ACTIVE_HOURS_END_REG_KEY, view64);

            // Both values must be present; a non-numeric value makes int.Parse throw, which
            // GetActiveHourSetting catches.
            if (!string.IsNullOrEmpty(activeHourStart) && !string.IsNullOrEmpty(activeHourEnd))
            {
                result.ActiveHourStart = int.Parse(activeHourStart);
                result.ActiveHourEnd = int.Parse(activeHourEnd);
                _Logger.Info($"Get windows active hour setting. Between {result.ActiveHourStart} and {result.ActiveHourEnd}");

                //Filter out negative start/end values
                if (result.ActiveHourStart >= 0 && result.ActiveHourEnd >= 0)
                {
                    // Parsed values stay in the result even when negative, but Success is set only
                    // when both are zero or more.
                    result.Success = true;
                }
            }

            return result;
        }

        private int GetScheduleTaskHour()
        {
            var task = _Tool_Schedule.GetAutoUpdateTaskSchedule();
            // int.MinValue marks that there is no scheduled task, which GetChangeSchedulerTime
            // treats as needing a new time. DateTime.Hour lies in 0–23, so an existing task yields
            // the hour of its next run.
            int result = int.MinValue;
            if (task != null)
            {
                DateTime dt = task.NextRunTime;
                result = dt.Hour >= 0 ? dt.Hour : int.MinValue;
            }
            return result;
        }
    }
}
