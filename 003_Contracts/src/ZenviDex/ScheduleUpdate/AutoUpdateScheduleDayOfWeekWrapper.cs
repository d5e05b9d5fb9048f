/*
 * Plain data holder for one weekday of an automatic update schedule: its day, trigger time and two
 * flags.
 */
using System;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public class AutoUpdateScheduleDayOfWeekWrapper
    {
        public bool IsAutoUpdateScheduleDayOfWeek;
        public bool IsMonthOrDayPolicyWasRunned;
        public DayOfWeek DayOfWeek;
        public DateTime AutoUpdateTriggerTime;
    }
}
