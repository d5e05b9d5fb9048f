/*
 * Reads commercial group-policy settings under an HKLM policy key and turns them into typed
 * values: defer-update flags and limits, company name, schedule parts (months, days of month,
 * weeks, weekdays, trigger time) and auto-update and dock toggles. Values are read in two ways: by
 * opening the key directly through GetCommercialAdPolicyRegistry, or through the injected
 * IRegistryQuery using the same path with a hive prefix. Every property reads the registry again
 * on each access, and nothing is cached. Several getters return null or a default when
 * EnvironmentManager reports LDM control. Read errors are logged as warnings and produce null or a
 * default rather than propagating.
 */
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public class ADPolicyAgentWrapper : IADPolicyAgentWrapper
    {
        private const string strCommercialAutoUpdateEnabled = "AutoUpdateEnabled";

        private readonly IRegistryQuery _RegistryQuery;

        /// <summary>
        /// Names the same key that GetCommercialAdPolicyRegistry opens through
        /// Registry.LocalMachine, so the two paths must be changed together.
        /// </summary>
        private readonly string COMMERCIAL_AD_POLICY_REG_PATH = @"HKLM\Software\Policies\Evritra\Commercial Vantage";

        public ADPolicyAgentWrapper(IRegistryQuery registryQuery)
        {
            _RegistryQuery = registryQuery;
        }

        #region 10 Defer Update related
        /// <summary>
        /// Null when the key or value is absent; otherwise true only when the value's text is
        /// exactly "1", so "2" or "true" give false.
        /// </summary>
        public bool? DeferUpdateEnabled => GetEnabledBooleanFromGroupPolicy("DeferUpdateEnabled");

        /// <summary>
        /// A missing or unreadable setting counts as false.
        /// </summary>
        public bool DownloadBeforeConfirm => GetEnabledBooleanFromGroupPolicy("DownloadBeforeConfirm") ?? false;

        private bool? GetEnabledBooleanFromGroupPolicy(string groupPolicyName)
        {
            bool? enabled = null;
            try
            {
                using (RegistryKey key = GetCommercialAdPolicyRegistry())
                {
                    // GetValue yields null for a missing value, and the null-conditional chain
                    // then leaves enabled null instead of false.
                    enabled = key?.GetValue(groupPolicyName)?.ToString().Equals("1");
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves enabled null, so callers cannot tell a read failure from a
                // missing setting.
                TvsuLogger.Instance.Warning("ADPolicyAgentWrapper - " + groupPolicyName + ": " + ex.Message);
            }

            return enabled;
        }

        /// <summary>
        /// Zero or missing becomes null and values above 99 are capped; because the key starts with
        /// "Defer", it is read even under LDM control.
        /// </summary>
        public uint? DeferLimit => GetCommercialAdPolicyRegistryIntValue("DeferUpdateEnabled.Limit");

        public uint? DeferTime => GetCommercialAdPolicyRegistryIntValue("DeferUpdateEnabled.Time");

        public string CompanyName => GetCommercialAdPolicyRegistryStringValue("CompanyName");

        /// <summary>
        /// Returns 0 to 6 only when the stored text is a single digit in that range, so "7", "10"
        /// or " 3" all give -1, as does a missing value.
        /// </summary>
        public int IsAutoUpdateScheduleDayOfWeek
        {
            get
            {
                object obj = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateScheduleDayOfWeek", false);
                if ((obj != null) && Regex.IsMatch(obj.ToString(), @"^[0-6]$"))
                {
                    return int.Parse(obj.ToString());
                }
                return -1;
            }
        }
        #endregion

        #region 11 Schedule Update related
        /// <summary>
        /// A week pattern counts only together with a weekday pattern; either one alone does not
        /// enable the monthly schedule.
        /// </summary>
        public bool MonthlyUpdateEnabled => AutoUpdateScheduleMonthsOfYear.HasValue || ((AutoUpdateScheduleDaysOfMonths?.Count() ?? 0) > 0) || (AutoUpdateScheduleWeeksOfMonth.HasValue && AutoUpdateScheduleDaysOfWeek.HasValue);

        /// <summary>
        /// True when any schedule part is set by policy, when package-type filtering is on without
        /// an automatic value, or when that automatic value is true; a trigger time of
        /// DateTime.MinValue means no time is set.
        /// </summary>
        public bool IsAutoUpdateControlByGP => (EnvironmentManager.Instance.PackageTypeFilterEnabled && !EnvironmentManager.Instance.AutoPackageTypeFilterValue.HasValue) || EnvironmentManager.Instance.AutoPackageTypeFilterValue.GetValueOrDefault() || IsAutoUpdateEnabled.HasValue || AutoUpdateScheduleMonthsOfYear.HasValue || ((AutoUpdateScheduleDaysOfMonths?.Count() ?? 0) > 0) || (AutoUpdateScheduleWeeksOfMonth.HasValue && AutoUpdateScheduleDaysOfWeek.HasValue) || (AutoUpdateTriggerTime != DateTime.MinValue);

        public MonthsOfYear? AutoUpdateScheduleMonthsOfYear
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // The month name is the third dot-separated part of each matching value name; a
                // name that is not a MonthsOfYear member makes Enum.Parse throw when the sequence
                // is enumerated.
                var values = GetMonthlyValues("AutoUpdateMonthlySchedule.month.", key => (MonthsOfYear?)Enum.Parse(typeof(MonthsOfYear), key));

                //special case for every months
                if (values != null && values.Count() > 1 && values.Contains(MonthsOfYear.EveryMonths))
                {
                    // When EveryMonths is enabled alongside specific months, the specific months
                    // take precedence; EveryMonths alone is kept.
                    values = values.Where(month => month != MonthsOfYear.EveryMonths);
                }

                MonthsOfYear? result = null;

                if (values != null && values.Count() > 0)
                {
                    // The enum values are ORed into a single flag set, so two enabled months give
                    // one value with both bits set.
                    result = values.Aggregate((aggregatedMonths, month) => aggregatedMonths.HasValue && month.HasValue ? aggregatedMonths.Value | month.Value : (MonthsOfYear?)null);
                }

                return result;
            }
        }

        public IEnumerable<int> AutoUpdateScheduleDaysOfMonths
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Expects a semicolon-separated list such as "1;15;lastday", which has the tokens
                // "lastday" and "all" checked in addition to numeric days.
                var _days = _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateDailySchedule.days", false)?.Split(';')?.ToList();
                var lastday = _days?.ContainsInvariant("lastday") ?? false;
                var allDays = _days?.ContainsInvariant("all") ?? false;
                // Keeps only whole numbers from 1 to 31, so "0", "32" and "abc" are dropped.
                var values = _days?.Where(day => int.TryParse(day, out int intDay) && intDay > 0 && intDay < 32).Select(day => int.Parse(day)).ToList();

                //-1 represent last day of month
                if (lastday) //last day may not cover the full month range
                {
                    // -1 is added before the "all" check, so "all;lastday" yields only {-1} and
                    // never the full 1 to 31 range.
                    values.Add(-1);
                }

                // "all" expands to days 1 to 31 only when no other day was parsed; "5;all" gives
                // {5}.
                if (values?.Count == 0 && allDays)
                {
                    var range = Enumerable.Range(1, 31);
                    values.AddRange(range);
                }

                // The set removes duplicates ("1;1" gives {1}), and an empty result becomes null,
                // so callers must test for null rather than for an empty set.
                return (values?.Count > 0) ? new HashSet<int>(values) : null;
            }
        }

        public WeeksOfMonth? AutoUpdateScheduleWeeksOfMonth
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Reads "AutoUpdateDailySchedule.frequency.<name>" values set to "1"; AllWeeks is
                // dropped when specific weeks are also enabled.
                var values = GetMonthlyValues("AutoUpdateDailySchedule.frequency.", key => (WeeksOfMonth?)Enum.Parse(typeof(WeeksOfMonth), key));

                //special case for every weeks
                if (values != null && values.Count() > 1 && values.Contains(WeeksOfMonth.AllWeeks))
                {
                    values = values.Where(week => week != WeeksOfMonth.AllWeeks);
                }

                WeeksOfMonth? result = null;

                if (values != null && values.Count() > 0)
                {
                    result = values.Aggregate((aggregatedValue, weeks) => aggregatedValue.HasValue && weeks.HasValue ? aggregatedValue.Value | weeks.Value : (WeeksOfMonth?)null);
                }

                return result;
            }
        }

        public DaysOfWeek? AutoUpdateScheduleDaysOfWeek
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // The weekday flags are built the same way; EveryDays gives way to specific days
                // when both are enabled.
                var values = GetMonthlyValues("AutoUpdateDailySchedule.dayOfWeek.", key => (DaysOfWeek?)Enum.Parse(typeof(DaysOfWeek), key));

                //special case for every weeks
                if (values != null && values.Count() > 1 && values.Contains(DaysOfWeek.EveryDays))
                {
                    values = values.Where(day => day != DaysOfWeek.EveryDays);
                }

                DaysOfWeek? result = null;

                if (values != null && values.Count() > 0)
                {
                    result = values.Aggregate((aggregatedValue, dayOfWeek) => aggregatedValue.HasValue && dayOfWeek.HasValue ? aggregatedValue.Value | dayOfWeek.Value : (DaysOfWeek?)null);
                }

                return result;
            }
        }

        /// <summary>
        /// DateTime.MinValue means there is no valid time, whether because of LDM control, a
        /// missing value or a bad format.
        /// </summary>
        public DateTime AutoUpdateTriggerTime => GetCommercialAdPolicyRegistryDateTimeValueValue("AutoUpdateScheduleTime");

        public bool? IsAutoUpdateEnabled
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                bool? isAutoUpdateEnable = null;
                try
                {
                    using (RegistryKey key = GetCommercialAdPolicyRegistry())
                    {
                        // The same rule applies: only the text "1" gives true, and a missing key
                        // or value gives null.
                        isAutoUpdateEnable = key?.GetValue(strCommercialAutoUpdateEnabled)?.ToString()?.Equals("1");
                    }
                }
                catch
                {
                    // The warning records the value read so far, not the exception.
                    TvsuLogger.Instance.Warning($"GetIsAutoUpdateEnabled : {isAutoUpdateEnable}");
                }

                return isAutoUpdateEnable;
            }
        }

        public bool? IsTurnOffDockAutoUpdate
        {
            get
            {
                if (EnvironmentManager.Instance.IsControlledByLDM())
                {
                    return null;
                }

                // Null under LDM control or when AutoUpdateDock is absent; otherwise true only for
                // "1".
                return _RegistryQuery.QueryValue(COMMERCIAL_AD_POLICY_REG_PATH, "AutoUpdateDock", false)?.ToString().Equals("1");
            }
        }
        #endregion
        #region helper methds
        /// <summary>
        /// Logs every read at Info level, including null results, and returns null when the key is
        /// missing or the read throws.
        /// </summary>
        private string GetCommercialAdPolicyRegistryStringValue(string valueKey)
        {
            string strValue = null;
            try
            {
                using (RegistryKey key = GetCommercialAdPolicyRegistry())
                {
                    strValue = key?.GetValue(valueKey)?.ToString();
                }

                TvsuLogger.Instance.Info("ADPolicy registry key: " + valueKey + ", string value: " + strValue);
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Warning("ADPolicyWrapper - " + valueKey + ": " + ex.Message);
            }

            return strValue;
        }

        /// <summary>
        /// Util method to fetch driver update GP setting.
        /// If valueKey is not found, is zero or has any exception, it will return null; exceptions are logged.
        /// </summary>
        /// <param name="valueKey">registry key to find in registry path</param>
        /// <returns>uint value or null</returns>
        private uint? GetCommercialAdPolicyRegistryIntValue(string valueKey)
        {
            // Under LDM control, only keys starting with "Defer" are still read, which covers both
            // DeferLimit and DeferTime.
            if (EnvironmentManager.Instance.IsControlledByLDM() && !valueKey.StartsWith("Defer"))
            {
                return null;
            }

            uint? uintValue = null;
            try
            {
                using (RegistryKey key = GetCommercialAdPolicyRegistry())
                {
                    uintValue = key?.GetValueInt(valueKey);

                    // A stored zero is treated the same as no setting.
                    uintValue = uintValue == 0 ? null : uintValue;

                    if (valueKey == "DeferUpdateEnabled.Limit" && uintValue != null)
                    {
                        // For example, a stored limit of 150 becomes 99; DeferTime has no cap.
                        if (uintValue > 99)
                        {
                            uintValue = 99;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Warning("ADPolicyAgentWrapper - DeferLimit: " + ex.Message);
            }

            return uintValue;
        }

        /// <summary>
        /// Util method to fetch driver update GP setting.
        /// If valueKey is not found, is invalid or has any exception, it will return DateTime.MinValue; exceptions are logged.
        /// </summary>
        /// <param name="valueKey">registry key to find in registry path</param>
        /// <returns>DateTime value or DateTime.MinValue</returns>
        private DateTime GetCommercialAdPolicyRegistryDateTimeValueValue(string valueKey)
        {
            DateTime currentDateTime = DateTime.MinValue;
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return currentDateTime;
            }

            try
            {
                using (RegistryKey key = GetCommercialAdPolicyRegistry())
                {
                    string time = key?.GetValue(valueKey)?.ToString();

                    //Check time format to be HH:mm:ss, due to task scheduler's settings
                    if ((time != null) && Regex.IsMatch(time, @"^((20|21|22|23|[0-1]?\d):[0-5]?\d:[0-5]?\d)$"))
                    {
                        // Parsing a time-only string gives today's date at that time, and one day
                        // is subtracted, so "02:30:00" becomes 02:30 on the previous day.
                        currentDateTime = DateTime.Parse(time).AddDays(-1.0);
                    }
                }
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Warning("ADPolicyAgentWrapper - " + valueKey + ": " + ex.Message);
            }
            return currentDateTime;
        }

        /// <summary>
        /// The key is opened read-only and is null when it does not exist; callers dispose it with
        /// using and handle null with ?.
        /// </summary>
        private RegistryKey GetCommercialAdPolicyRegistry()
        {
            RegistryKey group_policy_Key = null;
            try
            {
                group_policy_Key = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Evritra\Commercial Vantage");
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Warning("ADPolicyAgentWrapper- Error - DeferUpdateEnabled: " + ex.Message);
            }
            return group_policy_Key;
        }

        /// <summary>
        /// Returns the value-name-to-text map for the policy key, or null, which GetMonthlyValues
        /// passes on.
        /// </summary>
        private Dictionary<string, string> GetAllPolicyValues()
        {
            return _RegistryQuery.QueryAll(COMMERCIAL_AD_POLICY_REG_PATH, true);
        }

        /// <summary>
        /// The filter is lazy, so each Count, Contains or Aggregate in the calling getter reads the
        /// map again and reruns convert.
        /// </summary>
        private IEnumerable<T> GetMonthlyValues<T>(string startsWith, Func<string, T> convert)
        {
            var allValues = GetAllPolicyValues();

            if (allValues == null)
            {
                return null;
            }

            var values =
                allValues
                    .Where(policy => policy.Key.StartsWith(startsWith) && policy.Value == "1")
                    .Select(value =>
                    {
                        // Because startsWith ends with a dot, the third segment is whatever
                        // follows the prefix up to the next dot;
                        // "AutoUpdateMonthlySchedule.month.X.Y" yields "X".
                        var enumName = value.Key.Split('.')[2];
                        return convert(enumName);
                    })
                    .Where(month => month != null);

            return values;
        }
        #endregion
    }
}
