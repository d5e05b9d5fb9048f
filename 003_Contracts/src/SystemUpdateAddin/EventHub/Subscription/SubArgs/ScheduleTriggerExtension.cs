/*
 * Converts between the ScheduleTrigger subscription argument and the UpdateScheduleXMLData
 * schedule object, in both directions. ToXMLData maps the trigger type onto a weekly or monthly
 * frequency and fills fixed values for the switches, package type and action. ToScheduleTrigger
 * picks one of three ScheduleTrigger factory methods from the frequency and from which fields are
 * present. It throws ArgumentException when the chosen form lacks a value. The time of day travels
 * between the two as an "HH:mm:ss" string in UTCTimeToCheck.
 */
namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    using global::System;
    using global::System.Globalization;
    using global::System.Linq;
    using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

    /// <summary>
    /// Allows to convert between UpdateScheduleXMLData and ScheduleTrigger
    /// </summary>
    public static class ScheduleTriggerExtension
    {
        /// <summary>
        /// Takes a ScheduleTrigger and returns it's object representation
        /// </summary>
        /// <param name="schedulerTriggerTime">The schedule trigger to convert</param>
        /// <returns>UpdateScheduleXMLData representing the base ScheduleTrigger</returns>
        public static UpdateScheduleXMLData ToXMLData(this ScheduleTrigger schedulerTriggerTime)
        {
            // A null trigger returns this object with only its constructor defaults, so callers
            // never receive null.
            UpdateScheduleXMLData updateScheduleXMLData = new UpdateScheduleXMLData();
            
            if (schedulerTriggerTime != null)
            {
                // Only the weekly type maps to Weekly; every other type, including any not tested
                // below, is written as Monthly.
                if (schedulerTriggerTime.Type == ScheduleTypes.weekly)
                {
                    updateScheduleXMLData.ScheduleFrequencyState = ScheduleFrequency.Weekly;
                    // A missing day set falls back to MONDAY, so data written here never reaches
                    // the weekly check in ToScheduleTrigger with a null DayOfWeekState.
                    updateScheduleXMLData.DayOfWeekState = schedulerTriggerTime.DaysOfWeek ?? DaysOfWeek.MONDAY;
                }
                else
                {
                    updateScheduleXMLData.ScheduleFrequencyState = ScheduleFrequency.Monthly;
                    // Months are copied as they are, possibly null, for both monthly forms.
                    updateScheduleXMLData.MonthOfYearState = schedulerTriggerTime.MonthsOfYear;

                    // Day-of-week plus weeks-of-month describes this monthly form; any other
                    // non-weekly type is treated as day-of-month.
                    if (schedulerTriggerTime.Type == ScheduleTypes.monthlyDayOfWeek)
                    {
                        updateScheduleXMLData.DayOfWeekState = schedulerTriggerTime.DaysOfWeek ?? DaysOfWeek.MONDAY;
                        updateScheduleXMLData.WeeksOfMonthState = schedulerTriggerTime.WeeksOfMonth;
                    }
                    else
                    {
                        // DayOfWeekState stays unset here, and a non-empty DaysOfMonth is what
                        // ToScheduleTrigger later uses to choose the day-of-month form.
                        updateScheduleXMLData.DaysOfMonth = schedulerTriggerTime.DaysOfMonth;
                    }
                }

                // The update schedule doesn't handle optional stuff
                updateScheduleXMLData.SchedulePackageTypeState = SchedulePackageType.Critical;
                updateScheduleXMLData.ScheduleSwitchState = ScheduleSwitch.ON;
                updateScheduleXMLData.RecommendedSwitchState = RecommendedSwitch.ON;
                updateScheduleXMLData.ScheduleActionState = ScheduleAction.DownloadAndInstallIfNoReboot;
                // The HH:mm:ss custom format with the invariant culture gives a 24-hour string
                // such as "14:05:00", independent of the machine's locale.
                updateScheduleXMLData.UTCTimeToCheck = schedulerTriggerTime.TriggerTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                // Both package-type switches are forced on and active for every trigger converted
                // here, whatever the trigger held.
                updateScheduleXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = true };
                updateScheduleXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = true };
            }

            return updateScheduleXMLData;
        }

        /// <summary>
        /// Allows to convert between a ScheduleTrigger and a UpdateScheduleXMLData
        /// </summary>
        /// <param name="updateScheduleXMLData">The object version of the schedule</param>
        /// <returns>a ScheduleTrigger equivalent of the XML version</returns>
        public static ScheduleTrigger ToScheduleTrigger(this UpdateScheduleXMLData updateScheduleXMLData)
        {
            // The argument is not null-checked, so a null input fails on this first member access
            // rather than with ArgumentException.
            if (updateScheduleXMLData.ScheduleFrequencyState == ScheduleFrequency.Weekly)
            {
                if (updateScheduleXMLData.DayOfWeekState == null)
                {
                    throw new ArgumentException("FromUpdateScheduleXMLData - It is missing a required value for Weekly");
                }

                // UTCTimeToCheck goes back as the string ToXMLData produced, and .Value cannot
                // fail after the null check above.
                return ScheduleTrigger.CreateWeeklyTrigger(updateScheduleXMLData.UTCTimeToCheck, "00:00:00", updateScheduleXMLData.DayOfWeekState.Value);
            }
            else if (updateScheduleXMLData.DaysOfMonth != null && updateScheduleXMLData.DaysOfMonth.Count() > 0)
            {
                // DaysOfMonth is already known to be non-empty here, so this throws only when
                // MonthOfYearState is null.
                if (updateScheduleXMLData.DaysOfMonth.Count() == 0 || updateScheduleXMLData.MonthOfYearState == null)
                {
                    throw new ArgumentException("FromUpdateScheduleXMLData - It is missing a required value for Monthly Days");
                }

                // For example, DaysOfMonth {1, 15} with months set and a time of "03:00:00" yields
                // a monthly trigger on the 1st and 15th at that time.
                return ScheduleTrigger.CreateMonthlyTrigger(updateScheduleXMLData.DaysOfMonth.ToArray(), updateScheduleXMLData.UTCTimeToCheck, "00:00:00", updateScheduleXMLData.MonthOfYearState.Value);
            }
            else
            {
                // This branch is reached for Monthly data with no day-of-month list, so it needs
                // all three of the day, week and month values.
                if (updateScheduleXMLData.DayOfWeekState == null || updateScheduleXMLData.WeeksOfMonthState == null || updateScheduleXMLData.MonthOfYearState == null)
                {
                    throw new ArgumentException("FromUpdateScheduleXMLData - It is missing a required value for Monthly Days of Week");
                }

                return ScheduleTrigger.CreateMonthlyDayOfWeekTrigger(updateScheduleXMLData.UTCTimeToCheck, "00:00:00", updateScheduleXMLData.MonthOfYearState.Value, updateScheduleXMLData.DayOfWeekState.Value, updateScheduleXMLData.WeeksOfMonthState.Value);
            }
        }
    }
}
