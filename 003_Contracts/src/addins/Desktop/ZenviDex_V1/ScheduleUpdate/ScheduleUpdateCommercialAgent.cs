/*
 * Keeps the scheduled auto-update task in line with Active Directory group-policy values read
 * through the policy wrapper. On each check, NeedRecreate copies the month, day, week, time and
 * on/off policy values as strings into a scheduler registry key, and reports whether any of them
 * differed from what was stored there, so the base agent can rebuild the task. When a monthly
 * policy is on, GetSchedulerTriggerTime builds the trigger from those registry copies rather than
 * from the wrapper, so it reflects the policy only after the copy step has run. IsTaskEnabled lets
 * the policy value and a registry opt-out value override the saved switch state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public class ScheduleUpdateCommercialAgent : ScheduleUpdateBaseAgent
    {
        /// <summary>
        /// HKLM policy key whose page.systemUpdate value IsTaskEnabled reads to force the task off.
        /// </summary>
        public static readonly string strCommercialADPolicyRegistryKey = "Software\\Policies\\Evritra\\Commercial Vantage";
        private readonly IRegistryQuery _RegistryQuery;
        private readonly IADPolicyAgentWrapper _ADPolicyAgent;
        /// <summary>
        /// Set by UpdateRegistry when the stored trigger time actually changes, and read by
        /// UpdateTaskScheduleForOldPolicy to report that change as well.
        /// </summary>
        private bool isUpdatedTimeForAutoUpdateRegistry;

        public ScheduleUpdateCommercialAgent(
            ITool_ScheduleWrapper tool_Schedule,
            IFileWrapper file,
            IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription, 
            IScheduleUpdateActiveHours scheduleUpdateActiveHours, 
            Tvsu.Util.Log.ITvsuLogger logger, 
            IRegistryQuery registryQuery, 
            IADPolicyAgentWrapper adPolicyWrapper)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger)
        {
            _RegistryQuery = registryQuery;
            _ADPolicyAgent = adPolicyWrapper;
        }

        /// <summary>
        /// Skips the base active-hours calculation whenever the policy fixes a trigger time,
        /// returning an empty result instead.
        /// </summary>
        protected override ScheduleUpdateActiveHoursResult GetScheduleUpdateActiveHours()
        {
            ScheduleUpdateActiveHoursResult result = new ScheduleUpdateActiveHoursResult();
            if (_ADPolicyAgent.AutoUpdateTriggerTime == DateTime.MinValue)
            {
                result = base.GetScheduleUpdateActiveHours();
            }

            return result;
        }

        /// <summary>
        /// Registry location holding the string copies of the policy values, so a later check can
        /// compare the current policy against the last one seen.
        /// </summary>
        private const string HKLM_SCHEDULER_PATH = @"HKLM\SOFTWARE\Evritra\SystemUpdateAddin\scheduler";

        private const string MONTHS_KEY_VALUE = "Months";
        private const string DAYS_OF_WEEK_KEY_VALUE = "DaysOfWeek";
        private const string WEEKS_OF_MONTH_KEY_VALUE = "WeeksOfMonth";
        private const string DAYS_OF_MONTH_KEY_VALUE = "DaysOfMonth";
        private const string TIME_OF_AUTO_UPDATE_KEY_VALUE = "TimeOfAutoUpdate";
        private const string AUTO_UPDATE_KEY_VALUE = "AutoUpdate";
        private const string SCHEDULE_DAY_OF_WEEK_KEY_VALUE = "AutoUpdateScheduleDayOfWeek";

        /// <summary>
        /// Marker value set to "1" each time a monthly trigger is built;
        /// AutoUpdateScheduleDayOfWeekTask reads it back.
        /// </summary>
        private const string IS_MONTH_OR_DAY_POLICY_WAS_RUNNED = "IsMonthOrDayPolicyWasRunned";

        /// <summary>
        /// Splits a sortable "s" timestamp into its date piece and its time-of-day piece.
        /// </summary>
        private const char HOUR_SEPARATOR = 'T';

        /// <summary>
        /// The monthly path also records the marker value; otherwise the base trigger is used, with
        /// the policy time laid over it when one is set.
        /// </summary>
        protected override ScheduleTrigger GetSchedulerTriggerTime(string triggerTime = null, UpdateScheduleXMLData savedXmlData = null, bool recordActiveHour = false)
        {
            if (_ADPolicyAgent.MonthlyUpdateEnabled)
            {
                var triggerTrigger = GetMonthlyScheduleTrigger(triggerTime);
                CreateRegistryIsMonthOrDayPolicyWasRunned();
                return triggerTrigger;
            }
            
            return GetDefaultScheduleTrigger(savedXmlData, recordActiveHour);
        }

        /// <summary>
        /// The five updates run as separate statements so every registry copy is synced on every
        /// call, even after an earlier one has already reported a change.
        /// </summary>
        protected override bool NeedRecreate(out bool groupPolicyUpdated)
        {
            var isMontlyChanged = UpdateMonthRegistry();
            var isDayOfWeekMontlyChanged = UpdateMonthlyDaysOfWeeAndFrequencyRegistry();
            var isDaysOfMonthChanged = UpdateDaysOfMonthRegistry();
            var isTimeForAutoUpdateChanged = UpdateTimeForAutoUpdateRegistry();
            var isAutoUpdateOnChanged = UpdateAutoUpdateRegistry();

            var isTaskRegistered = ScheduleEventRegisted();

            // groupPolicyUpdated reflects only policy changes, while the return value also asks
            // for recreation when the task is not registered.
            groupPolicyUpdated = isMontlyChanged | isDayOfWeekMontlyChanged | isDaysOfMonthChanged | isTimeForAutoUpdateChanged | isAutoUpdateOnChanged;
            return isMontlyChanged | isDayOfWeekMontlyChanged | isDaysOfMonthChanged | isTimeForAutoUpdateChanged | isAutoUpdateOnChanged | !isTaskRegistered;
        }

        /// <summary>
        /// When the policy sets auto-update on or off, the saved XML data is changed in place to
        /// match before the base decision is made, so the caller's object carries the forced switch
        /// states.
        /// </summary>
        protected override bool IsTaskEnabled(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData)
        {
            bool? isOptInEnabled = null;

            bool? isAutoUpdateEnabled = _ADPolicyAgent.IsAutoUpdateEnabled;
            if (isAutoUpdateEnabled != null && oldXMLData != null)
            {
                if (isAutoUpdateEnabled.Value)
                {
                    oldXMLData.ScheduleSwitchState = ScheduleSwitch.ON;
                    oldXMLData.RecommendedSwitchState = RecommendedSwitch.ON;
                    // With no package switches saved, both are created in the policy state;
                    // otherwise only the missing one is created inactive, and then both are
                    // switched to match.
                    if (oldXMLData.DriversAndOtherSwitchState == null &&
                        oldXMLData.BIOSAndFirmwareSwitchState == null)
                    {
                        oldXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = false};
                        oldXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = false };
                    }
                    else
                    {
                        if (oldXMLData.DriversAndOtherSwitchState == null)
                            oldXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchActive = false };
                        if (oldXMLData.BIOSAndFirmwareSwitchState == null)
                            oldXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchActive = false };
                        oldXMLData.DriversAndOtherSwitchState.IsSwitchOn = true;
                        oldXMLData.BIOSAndFirmwareSwitchState.IsSwitchOn = true;
                    }
                }
                else
                {
                    oldXMLData.ScheduleSwitchState = ScheduleSwitch.OFF;
                    oldXMLData.RecommendedSwitchState = RecommendedSwitch.OFF;
                    if (oldXMLData.DriversAndOtherSwitchState == null &&
                        oldXMLData.BIOSAndFirmwareSwitchState == null)
                    {
                        oldXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchOn = false, IsSwitchActive = false };
                        oldXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchOn = false, IsSwitchActive = false };
                    }
                    else
                    {
                        if (oldXMLData.DriversAndOtherSwitchState == null)
                            oldXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchActive = false };
                        if (oldXMLData.BIOSAndFirmwareSwitchState == null)
                            oldXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchActive = false };
                        oldXMLData.DriversAndOtherSwitchState.IsSwitchOn = false;
                        oldXMLData.BIOSAndFirmwareSwitchState.IsSwitchOn = false;
                    }
                }
            }

            // Runs on the possibly modified data, and only serves as the fallback when the policy
            // leaves auto-update unset.
            bool isOldDataEnabled = base.IsTaskEnabled(oldXMLData, xmlData);
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strCommercialADPolicyRegistryKey);
            if (key != null)
            {
                // The result is null when the key or the value is missing, true when the value is
                // "0" and false for any other text.
                isOptInEnabled = key.GetValue("page.systemUpdate")?.ToString().Equals("0");
            }
            // A policy value wins over the saved state; for example a null policy with saved data
            // reporting enabled yields true.
            bool taskEnabled = isAutoUpdateEnabled.GetValueOrDefault(isOldDataEnabled);
            // A page.systemUpdate value other than "0" turns the task off regardless of the policy
            // and the saved state.
            if (isOptInEnabled != null && false == (bool)isOptInEnabled)
            {
                taskEnabled = false;
            }

            return taskEnabled;
        }

        /// <summary>
        /// An unset policy time, DateTime.MinValue, maps to null, which makes UpdateRegistry delete
        /// the stored value.
        /// </summary>
        private bool UpdateTimeForAutoUpdateRegistry()
        {
            var timeOfAutoUpdateValue = _ADPolicyAgent.AutoUpdateTriggerTime;

            string stringValue = null;
            if (timeOfAutoUpdateValue != DateTime.MinValue)
            {
                stringValue = timeOfAutoUpdateValue.ToString("s");
            }

            return UpdateRegistry(TIME_OF_AUTO_UPDATE_KEY_VALUE, stringValue);
        }

        /// <summary>
        /// Joins the days with commas, so days 1 and 15 are stored as "1,15"; a null or empty list
        /// deletes the value.
        /// </summary>
        private bool UpdateDaysOfMonthRegistry()
        {
            var autoUpdateScheduleDaysOfMonths = _ADPolicyAgent.AutoUpdateScheduleDaysOfMonths;

            string stringValue = null;
            if (autoUpdateScheduleDaysOfMonths != null && autoUpdateScheduleDaysOfMonths.Count() > 0)
            {
                stringValue = autoUpdateScheduleDaysOfMonths.Select(value => value.ToString()).Aggregate((aggregated, value) => aggregated + "," + value);
            }

            return UpdateRegistry(DAYS_OF_MONTH_KEY_VALUE, stringValue);
        }

        /// <summary>
        /// Stores the enum's ToString form, which GetMonthsOfYear parses back with Enum.TryParse.
        /// </summary>
        private bool UpdateMonthRegistry()
        {
            var values = _ADPolicyAgent.AutoUpdateScheduleMonthsOfYear;

            string stringValue = values?.ToString();

            return UpdateRegistry(MONTHS_KEY_VALUE, stringValue);
        }

        /// <summary>
        /// Weekday and week-of-month values only make sense together and only when no days of the
        /// month are given; otherwise both stored copies are removed.
        /// </summary>
        private bool UpdateMonthlyDaysOfWeeAndFrequencyRegistry()
        {
            bool result = false;

            var autoUpdateScheduleDaysOfWeek = _ADPolicyAgent.AutoUpdateScheduleDaysOfWeek;
            var autoUpdateScheduleWeeksOfMonth = _ADPolicyAgent.AutoUpdateScheduleWeeksOfMonth;
            // The first two flags catch a policy that sets exactly one of the pair; the third
            // catches a day-of-month schedule, which takes over from the weekday form.
            bool isToRemove = (autoUpdateScheduleDaysOfWeek != null && autoUpdateScheduleWeeksOfMonth == null);
            bool isToRemove2 = (autoUpdateScheduleDaysOfWeek == null && autoUpdateScheduleWeeksOfMonth != null);
            bool isToRemove3 = _ADPolicyAgent.AutoUpdateScheduleDaysOfMonths != null && _ADPolicyAgent.AutoUpdateScheduleDaysOfMonths.Count() > 0;
            if (isToRemove || isToRemove2 || isToRemove3)
            {
                // A removal counts as a change only if a non-blank value was actually stored.
                if (!string.IsNullOrWhiteSpace(_RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, WEEKS_OF_MONTH_KEY_VALUE, false)))
                {
                    result = true;
                    _RegistryQuery.DeleteValue(HKLM_SCHEDULER_PATH, WEEKS_OF_MONTH_KEY_VALUE, false);
                }

                if (!string.IsNullOrWhiteSpace(_RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, DAYS_OF_WEEK_KEY_VALUE, false)))
                {
                    result = true;
                    _RegistryQuery.DeleteValue(HKLM_SCHEDULER_PATH, DAYS_OF_WEEK_KEY_VALUE, false);
                }
            }
            else
            {
                // Both updates run through the non-short-circuit operator so each value is synced;
                // when both policy values are null, both are deleted by UpdateRegistry.
                bool isToUpdateDayOfWeek = UpdateDaysOfWeekValues();
                bool isToUpdateFrequency = UpdateFrequencyValues();
                result = isToUpdateDayOfWeek | isToUpdateFrequency;
            }

            return result;
        }

        private bool UpdateFrequencyValues()
        {
            var values = _ADPolicyAgent.AutoUpdateScheduleWeeksOfMonth;

            string stringValue = values?.ToString();

            return UpdateRegistry(WEEKS_OF_MONTH_KEY_VALUE, stringValue);
        }

        private bool UpdateDaysOfWeekValues()
        {
            var values = _ADPolicyAgent.AutoUpdateScheduleDaysOfWeek;

            string stringValue = values?.ToString();

            return UpdateRegistry(DAYS_OF_WEEK_KEY_VALUE, stringValue);
        }

        /// <summary>
        /// Stores the nullable flag as "True" or "False", or deletes the value when the policy
        /// leaves it unset.
        /// </summary>
        private bool UpdateAutoUpdateRegistry()
        {
            var value = _ADPolicyAgent.IsAutoUpdateEnabled;

            string stringValue = value?.ToString();

            return UpdateRegistry(AUTO_UPDATE_KEY_VALUE, stringValue);
        }

        /// <summary>
        /// Compares the stored string with the new one after treating empty strings as null, then
        /// writes, deletes or leaves the value and returns whether it changed.
        /// </summary>
        private bool UpdateRegistry(string valueKey, string currentValue)
        {
            bool wasUpdated = false;

            string valueInRegistry = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, valueKey, false);
            if (valueInRegistry == string.Empty)
            {
                valueInRegistry = null;
            }

            if (currentValue == string.Empty)
            {
                currentValue = null;
            }

            // Equal strings, including both null, leave the registry untouched and report no
            // change.
            if (valueInRegistry != currentValue)
            {
                wasUpdated = true;

                if (currentValue != null)
                {
                    // A value with no 'T' gives a single piece, and a missing stored value gives a
                    // one-element array, so the time-of-day comparison below is false for either.
                    string[] time = currentValue.Split(HOUR_SEPARATOR);
                    string[] timeInRegistry = valueInRegistry != null ? valueInRegistry.Split(HOUR_SEPARATOR) : new string[1];

                    var isTimeEquals = time.Length > 1 && timeInRegistry.Length > 1 && time[1] == timeInRegistry[1];
                    // For the trigger time only, two timestamps whose time-of-day pieces match
                    // count as unchanged and are not rewritten, even when their date pieces
                    // differ.
                    if ((valueKey == TIME_OF_AUTO_UPDATE_KEY_VALUE) & isTimeEquals)
                    {
                        wasUpdated = false;
                    }
                    else
                    {
                        _RegistryQuery.WriteValue(HKLM_SCHEDULER_PATH, valueKey, currentValue, false, RegistryValueType.String);
                    }
                }
                else
                {
                    // A null new value means the policy no longer sets this item, so the stored
                    // copy is removed.
                    _RegistryQuery.DeleteValue(HKLM_SCHEDULER_PATH, valueKey, false);
                }

                // Records a real trigger-time change for UpdateTaskScheduleForOldPolicy; a match
                // on the time of day alone does not set it.
                if (valueKey == TIME_OF_AUTO_UPDATE_KEY_VALUE & wasUpdated)
                {
                    isUpdatedTimeForAutoUpdateRegistry = true;
                }
            }

            return wasUpdated;
        }

        /// <summary>
        /// Reads months, days and weeks from the registry copies rather than from the policy
        /// wrapper.
        /// </summary>
        private ScheduleTrigger GetMonthlyScheduleTrigger(string triggerTime = null)
        {
            if (triggerTime == null)
            {
                triggerTime = GetTriggerTime();
            }

            var monthsOfYear = GetMonthsOfYear();
            var daysOfMonth = GetDaysOfMonth();
            // A non-empty day-of-month list selects a day-of-month trigger; a null list, as
            // returned after a parse error, falls through to the weekday form.
            if (daysOfMonth != null && daysOfMonth.Count() > 0)
            {
                // Day and month combinations rejected by IsValidDate fall back to the default
                // trigger instead of producing a monthly one.
                if (IsValidDate(monthsOfYear, daysOfMonth))
                {
                    return ScheduleTrigger.CreateMonthlyTrigger(daysOfMonth.ToArray(), triggerTime, "00:00:00", monthsOfYear);
                }
                else
                {
                    return GetDefaultScheduleTrigger();
                }
            }
            else
            {
                var daysOfWeek = GetDaysOfWeek();
                var weeksOfMonth = GetWeeksOfMonth();
                return ScheduleTrigger.CreateMonthlyDayOfWeekTrigger(triggerTime, "00:00:00", monthsOfYear, daysOfWeek, weeksOfMonth);
            }
        }

        /// <summary>
        /// Takes the policy time, else the existing task's next run time, else the base default,
        /// and keeps only its time of day.
        /// </summary>
        private string GetTriggerTime()
        {
            var time = _ADPolicyAgent.AutoUpdateTriggerTime;
            if (time == DateTime.MinValue)
            {
                TaskWrapper taskInfo = _Tool_Schedule.GetAutoUpdateTask();
                if (taskInfo != null && taskInfo.NextRunTime != DateTime.MinValue)
                {
                    time = taskInfo.NextRunTime;
                }
                else
                {
                    DayOfWeek dayOfWeek;
                    DefaultGetSchedulerTriggerTime(out dayOfWeek, out time);
                }
            }

            // The date is fixed, so only the time survives; 14:30:05 becomes the "s" string for
            // that day ending in T14:30:05.
            return new DateTime(2000, 1, 1, time.Hour, time.Minute, time.Second).ToString("s");
        }

        /// <summary>
        /// Parses the stored comma list, so "1,15" gives 1 and 15; any failure, such as a
        /// non-numeric entry, is logged and null is returned.
        /// </summary>
        private IEnumerable<int> GetDaysOfMonth()
        {
            IEnumerable<int> result = null;
            try
            {
                result = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, DAYS_OF_MONTH_KEY_VALUE, false).Split(',').Select(day => int.Parse(day)).ToList();
            }
            catch (Exception ex)
            {
                _Logger.Warning($"ScheduleUpdateCommercialAgent - GetDaysOfMonth - Error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Falls back to all weeks when the stored value is blank or does not parse as the enum.
        /// </summary>
        private WeeksOfMonth GetWeeksOfMonth()
        {
            WeeksOfMonth result = WeeksOfMonth.all;
            string value = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, WEEKS_OF_MONTH_KEY_VALUE, false);
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (Enum.TryParse(value, out WeeksOfMonth valueAsEnum))
                {
                    result = valueAsEnum;
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers the stored value, then the days of the existing task's trigger, then the base
        /// default day.
        /// </summary>
        private DaysOfWeek GetDaysOfWeek()
        {
            DaysOfWeek result;

            string valueInRegistry = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, DAYS_OF_WEEK_KEY_VALUE, false);
            if (!string.IsNullOrWhiteSpace(valueInRegistry))
            {
                if (Enum.TryParse(valueInRegistry, out DaysOfWeek valueAsEnum))
                {
                    result = valueAsEnum;
                }
                else
                {
                    // A stored value that is present but unparseable falls back to Monday.
                    result = DaysOfWeek.monday; /* Monday default day */
                }
            }
            else
            {
                // With nothing stored, a weekly trigger supplies its days directly, while a
                // monthly day-of-week trigger supplies only the first day named in its text,
                // parsed case-insensitively.
                var systemTask = _Tool_Schedule.GetAutoUpdateTask()?.Trigger;
                if (systemTask is Microsoft.Win32.TaskScheduler.WeeklyTrigger weeklyTask)
                {
                    result = weeklyTask.DaysOfWeek;
                }
                else if (systemTask is Microsoft.Win32.TaskScheduler.MonthlyDOWTrigger monthlyDOWTask)
                {
                    Enum.TryParse(monthlyDOWTask.DaysOfWeek.ToString().Split(',').FirstOrDefault(), true, out result);
                }
                else
                {
                    DayOfWeek dayOfWeek;
                    // Only the day from the base default is used here; the time it produces is
                    // discarded.
                    DefaultGetSchedulerTriggerTime(out dayOfWeek, out _);

                    result = dayOfWeek.ToDaysOfWeek();
                }
            }

            return result;
        }

        private MonthsOfYear GetMonthsOfYear()
        {
            MonthsOfYear result = MonthsOfYear.all;
            string value = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, MONTHS_KEY_VALUE, false);
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (Enum.TryParse(value, out MonthsOfYear valueAsEnum))
                {
                    result = valueAsEnum;
                }
            }

            return result;
        }

        /// <summary>
        /// Packs the older single-day policy for the base agent; a policy value of -1 marks that
        /// policy as absent.
        /// </summary>
        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask()
        {
            AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeekWrapper = new AutoUpdateScheduleDayOfWeekWrapper();

            autoUpdateScheduleDayOfWeekWrapper.IsAutoUpdateScheduleDayOfWeek = _ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek != -1;

            // The number is parsed through its string form, so 3 maps to DayOfWeek.Wednesday.
            Enum.TryParse(_ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek.ToString(), true, out DayOfWeek dayOfWeek);
            autoUpdateScheduleDayOfWeekWrapper.DayOfWeek = dayOfWeek;

            autoUpdateScheduleDayOfWeekWrapper.AutoUpdateTriggerTime = _ADPolicyAgent.AutoUpdateTriggerTime;

            // The marker counts as set only when the stored value is exactly "1"; a missing value
            // gives false.
            var isMonthOrDayPolicyWasRunned = _RegistryQuery.QueryValue(HKLM_SCHEDULER_PATH, IS_MONTH_OR_DAY_POLICY_WAS_RUNNED, false)?.Equals("1");
            autoUpdateScheduleDayOfWeekWrapper.IsMonthOrDayPolicyWasRunned = isMonthOrDayPolicyWasRunned != null && (bool)isMonthOrDayPolicyWasRunned;

            return autoUpdateScheduleDayOfWeekWrapper;
        }

        /// <summary>
        /// The day value is written first, so it is synced even when the time change flag alone
        /// would already make the result true.
        /// </summary>
        protected override bool UpdateTaskScheduleForOldPolicy()
        {
            var values = _ADPolicyAgent.IsAutoUpdateScheduleDayOfWeek;

            string stringValue = values.ToString();

            return UpdateRegistry(SCHEDULE_DAY_OF_WEEK_KEY_VALUE, stringValue) || isUpdatedTimeForAutoUpdateRegistry;
        }
        /// <summary>
        /// Written each time a monthly trigger is built, whether or not the value already exists.
        /// </summary>
        protected void CreateRegistryIsMonthOrDayPolicyWasRunned()
        {
            _RegistryQuery.WriteValue(HKLM_SCHEDULER_PATH, IS_MONTH_OR_DAY_POLICY_WAS_RUNNED, "1", false, RegistryValueType.String);
        }

        protected override bool IsExistsMonthOrDayPolicy()
        {
            return _ADPolicyAgent.MonthlyUpdateEnabled;
        }

        /// <summary>
        /// Builds the base trigger without a trigger time and then replaces its time with the
        /// policy time when one is set.
        /// </summary>
        private ScheduleTrigger GetDefaultScheduleTrigger(UpdateScheduleXMLData savedXmlData = null, bool recordActiveHour = false)
        {
            var time = _ADPolicyAgent.AutoUpdateTriggerTime;

            var result = base.GetSchedulerTriggerTime(savedXmlData: savedXmlData, recordActiveHour: recordActiveHour);

            if (time != DateTime.MinValue)
            {
                result.TriggerTime = time;
            }

            return result;
        }

        /// <summary>
        /// Any 31-day month makes the schedule valid; otherwise a lone day 31, or February alone
        /// without any day from -1 or 1 through 29, makes it invalid.
        /// </summary>
        private bool IsValidDate(MonthsOfYear months, IEnumerable<int> daysOfMonth)
        {
            var monthsArray = months.ToString().Split(',').Select(mes => mes.Trim()).ToArray();
            var daysOfMonthList = daysOfMonth.ToList();
            bool isValid = true;
            // For example, april with only day 31 gives true here and for the next flag, so the
            // schedule is rejected, while april with days 30 and 31 passes.
            bool isDay31 = daysOfMonthList.Count == 1;
            bool isValid31 = daysOfMonth.FirstOrDefault() == 31;
            bool isMonth2 = monthsArray.Length == 1 && monthsArray.Contains(MonthsOfYear.february.ToString());
            // Month names come from the enum's ToString form split on commas and trimmed, so they
            // compare directly with the enum member names.
            if (IsValidMonth(monthsArray))
            {
                isValid = true;
            }
            else if (isDay31 & isValid31) // "invalid day 31 on some months"
            {
                isValid = false;
            }
            else if (isMonth2 && !IsNotDay29_30_31_LastDay_OnFebruary(daysOfMonthList)) // "invalid days 29, 30, 31 or last day on february month"
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// True when the list names any of the seven months that have 31 days.
        /// </summary>
        private static bool IsValidMonth(string[] monthsArray)
        {
            return monthsArray.Contains(MonthsOfYear.january.ToString()) ||
                monthsArray.Contains(MonthsOfYear.march.ToString()) ||
                monthsArray.Contains(MonthsOfYear.may.ToString()) ||
                monthsArray.Contains(MonthsOfYear.july.ToString()) ||
                monthsArray.Contains(MonthsOfYear.august.ToString()) ||
                monthsArray.Contains(MonthsOfYear.october.ToString()) ||
                monthsArray.Contains(MonthsOfYear.december.ToString());
        }

        /// <summary>
        /// True when the list holds -1 or any day from 1 through 29.
        /// </summary>
        private static bool IsNotDay29_30_31_LastDay_OnFebruary(List<int> daysOfMonth)
        {
            return daysOfMonth.Contains(-1) ||
                daysOfMonth.Contains(1) || daysOfMonth.Contains(2) || daysOfMonth.Contains(3) || daysOfMonth.Contains(4) || daysOfMonth.Contains(5) ||
                daysOfMonth.Contains(6) || daysOfMonth.Contains(7) || daysOfMonth.Contains(8) || daysOfMonth.Contains(9) || daysOfMonth.Contains(10) ||
                daysOfMonth.Contains(11) || daysOfMonth.Contains(12) || daysOfMonth.Contains(13) || daysOfMonth.Contains(14) || daysOfMonth.Contains(15) ||
                daysOfMonth.Contains(16) || daysOfMonth.Contains(17) || daysOfMonth.Contains(18) || daysOfMonth.Contains(19) || daysOfMonth.Contains(20) ||
                daysOfMonth.Contains(21) || daysOfMonth.Contains(22) || daysOfMonth.Contains(23) || daysOfMonth.Contains(24) || daysOfMonth.Contains(25) ||
                daysOfMonth.Contains(26) || daysOfMonth.Contains(27) || daysOfMonth.Contains(28) || daysOfMonth.Contains(29);

        }
    }
}
