/*
 * Converts schedule settings in both directions between the name/value item list of a
 * SetScheduleRequest and a typed UpdateScheduleXMLData, and toggles whether the two package-type
 * switches are active. ToUpdateScheduleXMLData builds a dictionary from the items, parses each
 * known name into its typed field, and picks a monthly or weekly date parser by frequency.
 * ToScheduleItems walks the typed fields back into an ordered item array using the same name
 * constants. Switch values use the strings ON, OFF, OnAndInactive and OffAndInactive. EnableSwitch
 * and DisableSwitch swap between these, and ConfigScheduleUpdateFilter flips both package switches
 * together and writes the serialized request to a file.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevex.Util;
using System.Xml.Linq;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public static class SetScheduleRequestExtension
    {
        /// <summary>
        /// Item names used both when reading items into UpdateScheduleXMLData and when writing them
        /// back, so changing a name here changes what both directions read and write.
        /// </summary>
        private const string DAYS_OF_WEEK_XML_KEY = "DayOfWeek";
        private const string MONTHS_OF_YEAR_XML_KEY = "MonthsOfYear";
        private const string WEEKS_OF_MONTH_XML_KEY = "WeeksOfMonth";
        private const string DAYS_OF_MONTH_XML_KEY = "DaysOfMonth";
        private const string PACKAGE_TYPE_XML_KEY = "PackageType";
        private const string FREQUENCY_XML_KEY = "Frequency";
        private const string SCHEDULER_ABILITY_XML_KEY = "SchedulerAbility";
        private const string RECOMMENDED_AUTOUPDATES_XML_KEY = "RecommendedAutoUpdates";
        private const string NOTIFY_XML_KEY = "Notify";
        private const string UTC_TIME_TO_CHECK_XML_KEY = "UTCTimeToCheck";
        private const string DRIVERS_AND_OTHER_XML_KEY = "DriversAndOtherAutoUpdates";
        private const string BIOS_AND_FIRMWARE_XML_KEY = "BIOSAndFirmwareAutoUpdates";
        /// <summary>
        /// Returns null for a null request and throws when the request has no item list; otherwise
        /// each known item that is present and parses is copied into a new UpdateScheduleXMLData.
        /// </summary>
        public static UpdateScheduleXMLData ToUpdateScheduleXMLData(this SetScheduleRequest setScheduleRequest)
        {
            UpdateScheduleXMLData updateScheduleXMLData = null;
            if (setScheduleRequest != null)
            {
                // ToDictionary throws ArgumentException when two items share a name and
                // ArgumentNullException when a name is null, so one duplicate name fails the whole
                // conversion.
                var scheduleleItemDict = setScheduleRequest.ScheduleleItem?.ToDictionary(key => key.name, value => value.value);
                if (scheduleleItemDict == null)
                {
                    throw new Exception("ScheduleleItem is null");
                }
                updateScheduleXMLData = new UpdateScheduleXMLData();
                // The frequency must be read before the branch below, because it decides which set
                // of date items is parsed.
                if (scheduleleItemDict.TryGetValue(FREQUENCY_XML_KEY, out var frequency))
                {
                    // The TryParse result is not checked, so when parsing fails the out variable
                    // holds the zero value of ScheduleFrequency, and that value is stored.
                    Enum.TryParse(frequency, out ScheduleFrequency scheduleFrequency);
                    updateScheduleXMLData.ScheduleFrequencyState = scheduleFrequency;
                }
                // Any frequency other than Monthly takes the weekly path, which reads only
                // DayOfWeek; this includes a missing Frequency item.
                if(updateScheduleXMLData.ScheduleFrequencyState == ScheduleFrequency.Monthly)
                {
                    ConvertMonthlyXMLData(updateScheduleXMLData, scheduleleItemDict);
                }
                else
                {
                    ConvertWeeklyXMLData(updateScheduleXMLData, scheduleleItemDict);
                }
                if (scheduleleItemDict.TryGetValue(PACKAGE_TYPE_XML_KEY, out var packageType))
                {
                    if (Enum.TryParse(packageType, out SchedulePackageType schedulePackageType))
                    {
                        updateScheduleXMLData.SchedulePackageTypeState = schedulePackageType;
                    }
                }
                if (scheduleleItemDict.TryGetValue(SCHEDULER_ABILITY_XML_KEY, out var schedulerAbility))
                {
                    if (Enum.TryParse(schedulerAbility, out ScheduleSwitch scheduleSwitch))
                    {
                        updateScheduleXMLData.ScheduleSwitchState = scheduleSwitch;
                    }
                }
                if (scheduleleItemDict.TryGetValue(RECOMMENDED_AUTOUPDATES_XML_KEY, out var recommendedAutoupdates))
                {
                    if (Enum.TryParse(recommendedAutoupdates, out RecommendedSwitch recommendedSwitch))
                    {
                        updateScheduleXMLData.RecommendedSwitchState = recommendedSwitch;
                    }
                }
                if (scheduleleItemDict.TryGetValue(NOTIFY_XML_KEY, out var notify))
                {
                    if (Enum.TryParse(notify, out ScheduleAction scheduleAction))
                    {
                        updateScheduleXMLData.ScheduleActionState = scheduleAction;
                    }
                }
                if (scheduleleItemDict.TryGetValue(UTC_TIME_TO_CHECK_XML_KEY, out var timeFromPlugin))
                {
                    updateScheduleXMLData.UTCTimeToCheck = timeFromPlugin;
                }
                // These two are looked up in the original list rather than the dictionary. The
                // dictionary has already rejected duplicate names, so the first match is the only
                // match.
                var driversAndOtherSwitch = setScheduleRequest.ScheduleleItem?.FirstOrDefault(item => item.name == DRIVERS_AND_OTHER_XML_KEY);
                var biosAndFirmwareSwitch = setScheduleRequest.ScheduleleItem?.FirstOrDefault(item => item.name == BIOS_AND_FIRMWARE_XML_KEY);
                if (driversAndOtherSwitch != null)
                {
                    // The value string packs two flags: ON gives on and active, OnAndInactive
                    // gives on and inactive, OffAndInactive gives off and inactive, and OFF or any
                    // other string without Inactive gives off and active.
                    updateScheduleXMLData.DriversAndOtherSwitchState = new PackageTypeSwitch()
                    {
                        IsSwitchOn = driversAndOtherSwitch.value == "ON" || driversAndOtherSwitch.value == "OnAndInactive",
                        IsSwitchActive = !(driversAndOtherSwitch.value.Contains("Inactive"))
                    };
                }
                if (biosAndFirmwareSwitch != null)
                {
                    updateScheduleXMLData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch()
                    {
                        IsSwitchOn = biosAndFirmwareSwitch.value == "ON" || biosAndFirmwareSwitch.value == "OnAndInactive",
                        IsSwitchActive = !(biosAndFirmwareSwitch.value.Contains("Inactive"))
                    };
                }
            }
            return updateScheduleXMLData;
        }
        /// <summary>
        /// Weekly schedules carry only a day-of-week value; months, weeks and days of month are
        /// left untouched.
        /// </summary>
        private static void ConvertWeeklyXMLData(UpdateScheduleXMLData updateScheduleXMLData, Dictionary<string, string> items)
        {
            if (items.TryGetValue(DAYS_OF_WEEK_XML_KEY, out var daysOfWeek))
            {
                if (Enum.TryParse(daysOfWeek, out DaysOfWeek daysOfWeekFlags))
                {
                    updateScheduleXMLData.DayOfWeekState = daysOfWeekFlags;
                }
            }
        }
        /// <summary>
        /// Monthly schedules come in one of two forms: explicit days of the month, or a
        /// weeks-of-month plus day-of-week pattern. The presence of a DaysOfMonth item decides
        /// which, and the other form's fields are cleared so only one form is set.
        /// </summary>
        private static void ConvertMonthlyXMLData(UpdateScheduleXMLData updateScheduleXMLData, Dictionary<string, string> items)
        {
            if (items.TryGetValue(MONTHS_OF_YEAR_XML_KEY, out var monthsOfYear))
            {
                if (Enum.TryParse(monthsOfYear, out MonthsOfYear monthsOfYearFlags))
                {
                    updateScheduleXMLData.MonthOfYearState = monthsOfYearFlags;
                }
            }
            if (items.TryGetValue(DAYS_OF_MONTH_XML_KEY, out var daysOfMonth))
            {
                // Splits on commas and trims each part, so "1, 15" yields 1 and 15. Select is
                // deferred, so int.Parse runs only when DaysOfMonth is enumerated later, for
                // example by Count in GetMonthlyScheduleItems; a non-number throws FormatException
                // at that point.
                var daysOfMonthArray = daysOfMonth.Split(',').Select(day => int.Parse(day.Trim()));
                updateScheduleXMLData.DaysOfMonth = daysOfMonthArray;
                updateScheduleXMLData.DayOfWeekState = null;
                updateScheduleXMLData.WeeksOfMonthState = null;
            }
            else
            {
                updateScheduleXMLData.DaysOfMonth = null;
                if (items.TryGetValue(WEEKS_OF_MONTH_XML_KEY, out var weeksOfMonth))
                {
                    if (Enum.TryParse(weeksOfMonth, out WeeksOfMonth weeksOfMonthFlags))
                    {
                        updateScheduleXMLData.WeeksOfMonthState = weeksOfMonthFlags;
                    }
                }
                if (items.TryGetValue(DAYS_OF_WEEK_XML_KEY, out var daysOfWeek))
                {
                    if (Enum.TryParse(daysOfWeek, out DaysOfWeek daysOfWeekFlags))
                    {
                        updateScheduleXMLData.DayOfWeekState = daysOfWeekFlags;
                    }
                }
            }
        }
        
        /// <summary>
        /// Emits items in a fixed order: Frequency, PackageType, the date items for the frequency,
        /// UTCTimeToCheck, SchedulerAbility, RecommendedAutoUpdates and Notify, then the two
        /// package switches only when they are set. Unset nullable fields still produce an item,
        /// with a null value.
        /// </summary>
        public static IEnumerable<ScheduleItem> ToScheduleItems(this UpdateScheduleXMLData updateScheduleXMLData)
        {
            string freq = updateScheduleXMLData.ScheduleFrequencyState.ToString();
            string packType = updateScheduleXMLData.SchedulePackageTypeState?.ToString();
            string schedSwitchState = updateScheduleXMLData.ScheduleSwitchState.ToString();
            string recomSwitchState = updateScheduleXMLData.RecommendedSwitchState?.ToString();
            string notify = updateScheduleXMLData.ScheduleActionState != null ? updateScheduleXMLData.ScheduleActionState.ToString() : null;
            string time = updateScheduleXMLData.UTCTimeToCheck;

            List<ScheduleItem> updateSchedleItems = new List<ScheduleItem>
            {
                new ScheduleItem()
                {
                    name = FREQUENCY_XML_KEY,
                    value = freq
                },
                new ScheduleItem()
                {
                    name = PACKAGE_TYPE_XML_KEY,
                    value = packType
                }
            };
            // Only Weekly takes the weekly items and every other frequency is written as monthly,
            // the reverse of the read side, where only Monthly reads monthly items.
            if(updateScheduleXMLData.ScheduleFrequencyState == ScheduleFrequency.Weekly)
            {
                updateSchedleItems.AddRange(GetWeeklyScheduleItems(updateScheduleXMLData));
            }
            else
            {
                updateSchedleItems.AddRange(GetMonthlyScheduleItems(updateScheduleXMLData));
            }
            updateSchedleItems.Add(new ScheduleItem
            {
                name = UTC_TIME_TO_CHECK_XML_KEY,
                value = time
            });
            updateSchedleItems.Add(new ScheduleItem
            {
                name = SCHEDULER_ABILITY_XML_KEY,
                value = schedSwitchState
            });
            updateSchedleItems.Add(new ScheduleItem
            {
                name = RECOMMENDED_AUTOUPDATES_XML_KEY,
                value = recomSwitchState
            });
            updateSchedleItems.Add(new ScheduleItem
            {
                name = NOTIFY_XML_KEY,
                value = notify
            });
            if (updateScheduleXMLData.DriversAndOtherSwitchState != null)
            {
                updateSchedleItems.Add(new ScheduleItem
                {
                    name = DRIVERS_AND_OTHER_XML_KEY,
                    value = updateScheduleXMLData.DriversAndOtherSwitchState.ToScheduleItemValue()
                });
            }
            if (updateScheduleXMLData.BIOSAndFirmwareSwitchState != null)
            {
                updateSchedleItems.Add(new ScheduleItem
                {
                    name = BIOS_AND_FIRMWARE_XML_KEY,
                    value = updateScheduleXMLData.BIOSAndFirmwareSwitchState.ToScheduleItemValue()
                });
            }
            return updateSchedleItems?.ToArray();
        }

        /// <summary>
        /// Turns an inactive switch value into its active form, keeping the on/off part:
        /// OnAndInactive becomes ON and OffAndInactive becomes OFF. Any other value, including one
        /// already active, is left as it is, and the item is changed in place.
        /// </summary>
        public static void EnableSwitch(this ScheduleItem item)
        {
            if (item.value == "OnAndInactive")
            {
                item.value = "ON";
            }
            else if (item.value == "OffAndInactive")
            {
                item.value = "OFF";
            }
        }

        /// <summary>
        /// Inverse of EnableSwitch: ON becomes OnAndInactive and OFF becomes OffAndInactive, while
        /// other values, including ones already inactive, are unchanged.
        /// </summary>
        public static void DisableSwitch(this ScheduleItem item)
        {
            if (item.value == "ON")
            {
                item.value = "OnAndInactive";
            }
            else if (item.value == "OFF")
            {
                item.value = "OffAndInactive";
            }
        }

        public static void ConfigScheduleUpdateFilter(this ScheduleItem[] items, ScheduleUpdateFilterType filterType, string targetPath)
        {
            // According to SPEC#7529#@7.1.10.4，when unchecking or checking the task capability(scheduler+recommended), the package type is (Drivers and Other+ BIOS/Firmware) at the same time.
            var driversAndOtherSwitch = items.FirstOrDefault(item => item.name == DRIVERS_AND_OTHER_XML_KEY);
            // Both package switches must be present; if either is missing, nothing changes and no
            // file is written.
            var biosAndFirmwareSwitch = items.FirstOrDefault(item => item.name == BIOS_AND_FIRMWARE_XML_KEY);
            if (driversAndOtherSwitch == null || biosAndFirmwareSwitch == null)
            {
                return;
            }
            // For the PackageType filter both switches are reactivated, but only when both are
            // currently inactive; a mixed state changes nothing.
            if (filterType == ScheduleUpdateFilterType.PackageType)
            {
                if (driversAndOtherSwitch.value.Contains("Inactive") && biosAndFirmwareSwitch.value.Contains("Inactive"))
                {
                    driversAndOtherSwitch.EnableSwitch();
                    biosAndFirmwareSwitch.EnableSwitch();
                    // The items are changed in place before saving, so the caller's array shows
                    // the new values; XDocument.Save overwrites any existing file at targetPath.
                    XDocument.Parse(Serializer.Serialize(new SetScheduleRequest { ScheduleleItem = items })).Save(targetPath);
                }
            }
            else
            {
                // Every other filter type deactivates both switches, again only when both are
                // currently active.
                if (!driversAndOtherSwitch.value.Contains("Inactive") && !biosAndFirmwareSwitch.value.Contains("Inactive"))
                {
                    driversAndOtherSwitch.DisableSwitch();
                    biosAndFirmwareSwitch.DisableSwitch();
                    XDocument.Parse(Serializer.Serialize(new SetScheduleRequest { ScheduleleItem = items })).Save(targetPath);
                }
            }
        }
        /// <summary>
        /// Always writes MonthsOfYear, defaulting to ALL when unset. A non-empty DaysOfMonth is
        /// written on its own; otherwise WeeksOfMonth and DayOfWeek are written, each defaulting to
        /// ALL when unset.
        /// </summary>
        private static IList<ScheduleItem> GetMonthlyScheduleItems(UpdateScheduleXMLData updateScheduleXMLData)
        {
            var monthlyScheduleItems = new List<ScheduleItem>();
            string monthsOfYear = MonthsOfYear.ALL.ToString();
            if (updateScheduleXMLData.MonthOfYearState.HasValue)
            {
                monthsOfYear = updateScheduleXMLData.MonthOfYearState.ToString();
            }
            monthlyScheduleItems.Add(new ScheduleItem
            {
                name = MONTHS_OF_YEAR_XML_KEY,
                value = monthsOfYear
            });
            // A null DaysOfMonth makes the lifted comparison false, so it is treated like an empty
            // list.
            if (updateScheduleXMLData.DaysOfMonth?.Count() > 0)
            {
                // Joined with ", " so that the split and trim in ConvertMonthlyXMLData read it
                // back: 1 and 15 become "1, 15".
                string daysOfMonth = string.Join(", ", updateScheduleXMLData.DaysOfMonth);
                monthlyScheduleItems.Add(new ScheduleItem
                {
                    name = DAYS_OF_MONTH_XML_KEY,
                    value = daysOfMonth
                });
            }
            else
            {
                string weeksOfMonth = WeeksOfMonth.ALL.ToString();
                if (updateScheduleXMLData.WeeksOfMonthState.HasValue)
                {
                    weeksOfMonth = updateScheduleXMLData.WeeksOfMonthState.ToString();
                }
                monthlyScheduleItems.Add(new ScheduleItem
                {
                    name = WEEKS_OF_MONTH_XML_KEY,
                    value = weeksOfMonth
                });
                string daysOfWeek = DaysOfWeek.ALL.ToString();
                if (updateScheduleXMLData.DayOfWeekState.HasValue)
                {
                    daysOfWeek = updateScheduleXMLData.DayOfWeekState.Value.ToString();
                }
                monthlyScheduleItems.Add(new ScheduleItem
                {
                    name = DAYS_OF_WEEK_XML_KEY,
                    value = daysOfWeek
                });
            }
            return monthlyScheduleItems;
        }
        /// <summary>
        /// Writes a single day even when the stored value names several. ALL becomes SUNDAY;
        /// otherwise only the first comma-separated part of the value's name string is kept, so "A,
        /// B" becomes "A".
        /// </summary>
        private static IList<ScheduleItem> GetWeeklyScheduleItems(UpdateScheduleXMLData updateScheduleXMLData)
        {
            var weeklyScheduleItems = new List<ScheduleItem>();
            string daysOfWeek;
            // A null DayOfWeekState is not equal to ALL, and its ToString gives an empty string,
            // so in that case the value written is an empty string.
            if (updateScheduleXMLData.DayOfWeekState == DaysOfWeek.ALL)
            {
                daysOfWeek = DaysOfWeek.SUNDAY.ToString();
            }
            else
            {
                daysOfWeek = updateScheduleXMLData.DayOfWeekState.ToString().Split(',').FirstOrDefault();
            }
            weeklyScheduleItems.Add(new ScheduleItem
            {
                name = DAYS_OF_WEEK_XML_KEY,
                value = daysOfWeek
            });
            return weeklyScheduleItems;
        }
    }
}
