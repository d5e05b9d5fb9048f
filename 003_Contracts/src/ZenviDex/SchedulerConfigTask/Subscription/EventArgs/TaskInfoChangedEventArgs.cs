/*
 * Maps a System.DayOfWeek to the subscription DaysOfWeek enum by matching the day's name.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using MonthsOfYear = Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.MonthsOfYear;
using DaysOfWeek = Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.DaysOfWeek;
using WeeksOfMonth = Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.WeeksOfMonth;

namespace System
{
    public static class DayOfWeekExtension
    {
        public static DaysOfWeek ToDaysOfWeek(this DayOfWeek dayOfWeek)
        {
            // The parse ignores case and its result is not checked. If no member with that name
            // exists, the method returns default(DaysOfWeek), the enum's zero value.
            Enum.TryParse<DaysOfWeek>(dayOfWeek.ToString(), true, out DaysOfWeek daysOfWeek);
            return daysOfWeek;
        }
    }
}
