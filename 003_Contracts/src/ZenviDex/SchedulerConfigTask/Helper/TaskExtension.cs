/*
 * Turns a scheduled task into the update-schedule settings object, copying switch state, run time
 * and the trigger's calendar fields.
 */
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Microsoft.Win32.TaskScheduler;
using System.Globalization;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using DaysOfWeek = Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.DaysOfWeek;

namespace Microsoft.Win32.TaskScheduler
{
    public static class TaskExtension
    {
        public static UpdateScheduleXMLData ToUpdateScheduleXMLData(this TaskWrapper task)
        {
            // Only weekly, monthly-by-date and monthly-by-weekday triggers can be mapped. A null
            // task, a missing trigger or any other trigger type returns null.
            if (task == null ||
                !(task?.Trigger?.TriggerType == TaskTriggerType.Weekly ||
                    task?.Trigger?.TriggerType == TaskTriggerType.Monthly ||
                    task?.Trigger?.TriggerType == TaskTriggerType.MonthlyDOW))
                return null;

            UpdateScheduleXMLData updateScheduleXMLData = UpdateScheduleXMLData.Default;
            // Only the time of day of the next run is kept, formatted with the invariant culture.
            // For example, a next run at 14:05:00 on any date gives "14:05:00".
            updateScheduleXMLData.UTCTimeToCheck = task.NextRunTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            updateScheduleXMLData.ScheduleSwitchState = task.Enabled? ScheduleSwitch.ON: ScheduleSwitch.OFF;

            // A disabled task forces the recommended switch OFF as well. An enabled task leaves it
            // at the value that came from Default.
            if (updateScheduleXMLData.ScheduleSwitchState == ScheduleSwitch.OFF)
            {
                updateScheduleXMLData.RecommendedSwitchState = RecommendedSwitch.OFF;
            }

            // Each branch nulls the fields its trigger does not use, so the result describes a
            // single schedule shape.
            if (task.Trigger.TriggerType == TaskTriggerType.Weekly)
            {
                WeeklyTrigger weeklyTrigger = task.Trigger as WeeklyTrigger;
                updateScheduleXMLData.ScheduleFrequencyState = ScheduleFrequency.Weekly;
                updateScheduleXMLData.DayOfWeekState = weeklyTrigger.DaysOfWeek;
                updateScheduleXMLData.WeeksOfMonthState = null;
                updateScheduleXMLData.MonthOfYearState = null;
                updateScheduleXMLData.DaysOfMonth = null;

            }
            else if (task.Trigger.TriggerType == TaskTriggerType.Monthly)
            {
                // A by-date monthly trigger keeps its months and days of month and drops any
                // weekday data.
                MonthlyTrigger monthlyTrigger = task.Trigger as MonthlyTrigger;
                updateScheduleXMLData.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                updateScheduleXMLData.MonthOfYearState = monthlyTrigger.MonthsOfYear;
                updateScheduleXMLData.DaysOfMonth = monthlyTrigger.DaysOfMonth;
                updateScheduleXMLData.DayOfWeekState = null;
                updateScheduleXMLData.WeeksOfMonthState = null;
            }
            else
            {
                // A by-weekday monthly trigger is also stored as Monthly frequency. It is told
                // apart from the by-date case by DaysOfMonth being null and by having
                // DayOfWeekState and WeeksOfMonthState set.
                MonthlyDOWTrigger monthlyDOWTrigger = task.Trigger as MonthlyDOWTrigger;
                updateScheduleXMLData.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                updateScheduleXMLData.MonthOfYearState = monthlyDOWTrigger.MonthsOfYear;
                updateScheduleXMLData.DaysOfMonth = null;
                updateScheduleXMLData.DayOfWeekState = monthlyDOWTrigger.DaysOfWeek;
                updateScheduleXMLData.WeeksOfMonthState = monthlyDOWTrigger.WeeksOfMonth;
            }
            return updateScheduleXMLData;
        }
    }
}
