// Stand-in for the Vantage service SDK's schedule triggers (Evritra.VantageService.Utilities.EventHub.
// Subscription.SubArgs): when a scheduled task of an add-in runs. The flags take the numeric values of
// TaskScheduler's DaysOfTheWeek, MonthsOfTheYear and WhichWeek; members are named as the callers spell them.
using System;
using System.Globalization;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// The other spellings come first: Mono's ToString names a value by its last member, and DaysOfWeekExtension
    /// parses those names as System.DayOfWeek.
    /// </summary>
    [Flags]
    public enum DaysOfWeek : short
    {
        SUNDAY = 1,
        MONDAY = 2,
        monday = 2,
        ALL = 127,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        EveryDays = 127
    }

    [Flags]
    public enum MonthsOfYear : short
    {
        january = 1,
        february = 2,
        march = 4,
        april = 8,
        may = 16,
        june = 32,
        july = 64,
        august = 128,
        september = 256,
        october = 512,
        november = 1024,
        december = 2048,
        all = 4095,
        ALL = all,
        EveryMonths = all
    }

    [Flags]
    public enum WeeksOfMonth : short
    {
        FirstWeek = 1,
        SecondWeek = 2,
        ThirdWeek = 4,
        FourthWeek = 8,
        LastWeek = 16,
        all = 31,
        ALL = all,
        AllWeeks = all
    }

    public enum ScheduleTypes
    {
        daily,
        weekly,
        monthly,
        monthlyDayOfWeek
    }

    public class ScheduleTrigger
    {
        public ScheduleTypes Type { get; set; }
        public DateTime TriggerTime { get; set; }
        /// <summary>The random delay added to the start time, "HH:mm:ss".</summary>
        public string RandomDelay { get; set; }
        public short WeeksInterval { get; set; }
        public DaysOfWeek? DaysOfWeek { get; set; }
        public MonthsOfYear? MonthsOfYear { get; set; }
        public WeeksOfMonth? WeeksOfMonth { get; set; }
        public int[] DaysOfMonth { get; set; }

        public static ScheduleTrigger CreateDailyTrigger(string startTime, string randomDelay) =>
            new ScheduleTrigger { Type = ScheduleTypes.daily, TriggerTime = ParseTime(startTime), RandomDelay = randomDelay };

        public static ScheduleTrigger CreateWeeklyTrigger(string startTime, string randomDelay, DaysOfWeek daysOfWeek, short weeksInterval = 1) =>
            new ScheduleTrigger { Type = ScheduleTypes.weekly, TriggerTime = ParseTime(startTime), RandomDelay = randomDelay, DaysOfWeek = daysOfWeek, WeeksInterval = weeksInterval };

        public static ScheduleTrigger CreateMonthlyTrigger(int[] daysOfMonth, string startTime, string randomDelay, MonthsOfYear monthsOfYear) =>
            new ScheduleTrigger { Type = ScheduleTypes.monthly, TriggerTime = ParseTime(startTime), RandomDelay = randomDelay, DaysOfMonth = daysOfMonth, MonthsOfYear = monthsOfYear };

        public static ScheduleTrigger CreateMonthlyDayOfWeekTrigger(string startTime, string randomDelay, MonthsOfYear monthsOfYear, DaysOfWeek daysOfWeek, WeeksOfMonth weeksOfMonth) =>
            new ScheduleTrigger { Type = ScheduleTypes.monthlyDayOfWeek, TriggerTime = ParseTime(startTime), RandomDelay = randomDelay, MonthsOfYear = monthsOfYear, DaysOfWeek = daysOfWeek, WeeksOfMonth = weeksOfMonth };

        /// <summary>A start time given as "HH:mm:ss" (today) or as a sortable date and time.</summary>
        private static DateTime ParseTime(string startTime) => DateTime.Parse(startTime, CultureInfo.InvariantCulture);
    }
}
