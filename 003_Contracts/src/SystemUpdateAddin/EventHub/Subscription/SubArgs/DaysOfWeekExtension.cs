namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Extension code to convert DaysOfWeek
    /// </summary>
    public static class DaysOfWeekExtension
    {
        /// <summary>
        /// Convert the DaysOfWeek value into a set of DayOfWeek
        /// </summary>
        /// <param name="daysOfWeek">Days of week</param>
        /// <returns>the list of DayOfWeek</returns>
        public static IEnumerable<DayOfWeek> ToDayOfWeek(this DaysOfWeek daysOfWeek)
        {
            // 1. string.Split only works on string ==> convert DaysOfWeek to string via ToString
            string[] daysString = daysOfWeek.ToString().Split(',');
            // A set, so a day named more than once in the flags text is returned only once.
            HashSet<DayOfWeek> listDayOfWeek = new HashSet<DayOfWeek>();

            // 2. Parse each day individually
            foreach (string day in daysString)
            {
                // Parsed ignoring case, so a name such as MONDAY maps to DayOfWeek.Monday. A token
                // that matches no day is skipped and does not throw.
                if (Enum.TryParse(day, true, out DayOfWeek dayOfWeekToAdd))
                {
                    listDayOfWeek.Add(dayOfWeekToAdd);
                }
            }

            // Never null. The set is empty when no token parses.
            return listDayOfWeek;
        }
    }
}
