/*
 * Reads, compares and writes the update schedule file in the addin's session folder, and defines
 * UpdateScheduleXMLData, the in-memory schedule that the file holds. Writing turns the data into
 * ScheduleItems, wraps them in a SetScheduleRequest, serializes it and saves the XML. Reading
 * validates the file against an XSD in the install directory, deserializes the same request type
 * and converts it back. UpdateXml writes only when the data differs from what the file holds,
 * while CreateXML always writes. UpdateScheduleXMLData adds Merge to overlay non-null settings,
 * Compare to rank a difference, and a built-in default schedule.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Tvsu.Environment;
using Tvsu.Util.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public class ScheduleUpdateXMLReader : IScheduleUpdateXMLReader
    {
        /// <summary>
        /// Relative to the application program data folder; GetUpdateScheduleXMLPluginPath combines
        /// the two to locate the plugin's own schedule file.
        /// </summary>
        const string _PluginSessionRelativePath = @"Evritra\ImController\SystemPluginData\EvritraSystemUpdatePlugin\session\";

        readonly string _AppDataFolder;
        readonly ITvsuLogger _Logger;
        readonly IFileWrapper _File;
        readonly IEnvironmentManager _EnvironmentManager;
        readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;

        /// <summary>
        /// Fixed at construction from the addin app data folder, so every read and write here
        /// targets the same session file.
        /// </summary>
        readonly string _UpdateScheduleXmlPath;

        public ScheduleUpdateXMLReader(IFileWrapper file, IEnvironmentManager environmentManager, IConfigScheduleTaskSubscription configScheduleTaskSubscription, ITvsuLogger logger)
        {
            _EnvironmentManager = environmentManager;
            _File = file;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _Logger = logger;
            _AppDataFolder = _EnvironmentManager.GetAppProgramDataFolder();

            _UpdateScheduleXmlPath = Path.Combine(_EnvironmentManager.GetAddinAppDataFolder(), "session", "UpdateSchedule.xml");
        }

        public string UpdateScheduleXmlPath { get => _UpdateScheduleXmlPath; }     

        /// <summary>
        /// Copies the plugin's UpdateSchedule.xml beside itself and returns the copy's path, or an
        /// empty string when the plugin file is absent.
        /// </summary>
        public string GetUpdateScheduleXMLPluginPath()
        {
            string updateScheduleXMLFolder = Path.Combine(_AppDataFolder, _PluginSessionRelativePath);
            string updateScheduleXMLPath = Path.Combine(updateScheduleXMLFolder, "UpdateSchedule.xml");

            if (_File.Exists(updateScheduleXMLPath))
            {
                string filePath = Path.GetExtension(updateScheduleXMLPath);
                string fileName = Path.GetFileName(updateScheduleXMLPath);

                // Builds the copy name from the extension: "UpdateSchedule.xml" gives ".xml", base
                // "UpdateSchedule", and copy "UpdateSchedule-copy.xml"; an earlier copy is
                // overwritten. Replace removes every occurrence of the extension text, not only
                // the trailing one.
                fileName = fileName.Replace(filePath, "");
                string copyFilePath = Path.Combine(updateScheduleXMLFolder, fileName + "-copy" + filePath);

                _File.Copy(updateScheduleXMLPath, copyFilePath, true);

                return copyFilePath;
            }

            return string.Empty;

        }

        /// <summary>
        /// Starts from the default schedule and replaces it only when the file exists and passes
        /// schema validation, so a missing or schema-invalid file yields Default rather than null.
        /// </summary>
        public UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile)
        {
            UpdateScheduleXMLData updateScheduleXMLData = UpdateScheduleXMLData.Default;
            
            string xsdPath = EnvironmentManager.InstallDirectory + @"UpdateScheduleSchema.xsd";

            if (_File.Exists(xmlFile) && Telrevex.XmlPackageProcessor.PackageProcessor.ValidateDescriptor(xmlFile, xsdPath))
            {
                using (FileStream fs = _File.Open(xmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false, IgnoreWhitespace = true };
                    using (var reader = XmlReader.Create(fs, settings))
                    {
                        XDocument xDoc = XDocument.Load(reader);
                        SetScheduleRequest update = Telrevex.Util.Serializer.Deserialize<SetScheduleRequest>(xDoc.ToString());
                        updateScheduleXMLData = update.ToUpdateScheduleXMLData();
                    }
                }
            }

            return updateScheduleXMLData;
        }

        /// <summary>
        /// Returns true only after a successful write. It returns false for null input, for data
        /// equal to the file's current content, and when an exception is caught and logged.
        /// </summary>
        public bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData)
        {
            if (updateScheduleXMLData == null)
                return false;

            bool isUpdataSuccess = false;

            try
            {
                // Refreshes the -copy of the plugin's schedule file before the addin's own file is
                // checked.
                GetUpdateScheduleXMLPluginPath();

                // The existence check matters because ReadXMLOrDefault returns Default for a
                // missing file; without it, data equal to the default would never be written the
                // first time.
                if (_File.Exists(_UpdateScheduleXmlPath) && ReadXMLOrDefault(_UpdateScheduleXmlPath).Equals(updateScheduleXMLData))
                {
                    _Logger.Info("Settings in UpdateSchedule.xml is same with task, not need to update");
                    return isUpdataSuccess;
                }

                ScheduleItem[] scheduleItems = updateScheduleXMLData.ToScheduleItems()?.ToArray();
                SetScheduleRequest setScheduleRequest = new SetScheduleRequest { ScheduleleItem = scheduleItems };
                _Logger.Info(string.Format("ScheduleUpdateXMLReader - UpdateXml {0}", setScheduleRequest.ToIntentedJson()));

                XDocument.Parse(Telrevex.Util.Serializer.Serialize(setScheduleRequest)).Save(_UpdateScheduleXmlPath);
                isUpdataSuccess = true;
            }
            catch (Exception e)
            {
                _Logger.Info(string.Format("Exception while handling UpdateScheduleXml exception info:{0}", e.Message.ToString()));
            }

            return isUpdataSuccess;
        }

        /// <summary>
        /// Writes the data unconditionally, without comparing it to the current file. Any exception
        /// is reported as a schedule subscription metric rather than thrown.
        /// </summary>
        public void CreateXML(UpdateScheduleXMLData xmlData)
        {
            try
            {
                ScheduleItem[] scheduleItems = xmlData.ToScheduleItems()?.ToArray();
                SetScheduleRequest setScheduleRequest = new SetScheduleRequest { ScheduleleItem = scheduleItems };
                XDocument.Parse(Telrevex.Util.Serializer.Serialize(setScheduleRequest)).Save(_UpdateScheduleXmlPath);
            }
            catch (Exception e)
            {
                SystemUpdateAgent.SendScheduleSubscriptionMetric("Exception while disabling Scheduler. Message: " + e.Message);
            }
        }
    }

    /// <summary>
    /// In-memory schedule settings; each property can be null so that a partial instance can be
    /// merged onto a full one with Merge.
    /// </summary>
    public class UpdateScheduleXMLData
    {
        /// <summary>
        /// Builds a fresh instance on every get, so callers can change it without affecting other
        /// users: weekly on Tuesday, critical packages, schedule and recommended switches on,
        /// download and install when no reboot is needed, and both package switches on and active.
        /// </summary>
        public static UpdateScheduleXMLData Default
        {
            get
            {
                return new UpdateScheduleXMLData(DaysOfWeek.Tuesday);
            }
        }

        /// <summary>
        /// Leaves every setting null, which Merge treats as no change for each field.
        /// </summary>
        public UpdateScheduleXMLData()
        {
        }

        public UpdateScheduleXMLData(DaysOfWeek dayOfWeek)
        {
            this.ScheduleFrequencyState = ScheduleFrequency.Weekly;
            this.SchedulePackageTypeState = SchedulePackageType.Critical;
            this.DayOfWeekState = dayOfWeek;
            this.ScheduleSwitchState = ScheduleSwitch.ON;
            this.RecommendedSwitchState = RecommendedSwitch.ON;
            this.ScheduleActionState = ScheduleAction.DownloadAndInstallIfNoReboot;
            this.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = true };
            this.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchOn = true, IsSwitchActive = true };
        }

        public ScheduleFrequency? ScheduleFrequencyState { get; set; }

        public SchedulePackageType? SchedulePackageTypeState { get; set; }

        public DaysOfWeek? DayOfWeekState { get; set; }

        public MonthsOfYear? MonthOfYearState { get; set; }

        public WeeksOfMonth? WeeksOfMonthState { get; set; }

        public ScheduleSwitch? ScheduleSwitchState { get; set; }

        public RecommendedSwitch? RecommendedSwitchState { get; set; }

        public ScheduleAction? ScheduleActionState { get; set; }

        /// <summary>
        /// Kept as text; Merge ignores null, empty or whitespace values, and Compare treats any
        /// string difference as a time change.
        /// </summary>
        public string UTCTimeToCheck { get; set; }

        public IEnumerable<int> DaysOfMonth { get; set; }

        public PackageTypeSwitch DriversAndOtherSwitchState { get; set; }

        public PackageTypeSwitch BIOSAndFirmwareSwitchState { get; set; }

        /// <summary>
        /// Requires every nullable setting and the time string to match and both package switches
        /// to agree through SameAs; an object of any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is UpdateScheduleXMLData other)
            {
                return other.DayOfWeekState == DayOfWeekState
                    && other.DaysOfMonth == DaysOfMonth
                    && other.MonthOfYearState == MonthOfYearState
                    && other.RecommendedSwitchState == RecommendedSwitchState
                    && other.ScheduleActionState == ScheduleActionState
                    && other.ScheduleFrequencyState == ScheduleFrequencyState
                    && other.SchedulePackageTypeState == SchedulePackageTypeState
                    && other.ScheduleSwitchState == ScheduleSwitchState
                    && other.UTCTimeToCheck == UTCTimeToCheck
                    && other.WeeksOfMonthState == WeeksOfMonthState
                    && other.BIOSAndFirmwareSwitchState.SameAs(BIOSAndFirmwareSwitchState)
                    && other.DriversAndOtherSwitchState.SameAs(DriversAndOtherSwitchState);
            }
            return false;
        }

        /// <summary>
        /// Mixes each nullable setting into a fixed seed with a fixed multiplier, wrapping on
        /// overflow in the default unchecked context. The two package switches are left out, which
        /// still gives equal objects equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 2011203398;
            hashCode = hashCode * -1521134295 + ScheduleFrequencyState.GetHashCode();
            hashCode = hashCode * -1521134295 + SchedulePackageTypeState.GetHashCode();
            hashCode = hashCode * -1521134295 + DayOfWeekState.GetHashCode();
            hashCode = hashCode * -1521134295 + MonthOfYearState.GetHashCode();
            hashCode = hashCode * -1521134295 + WeeksOfMonthState.GetHashCode();
            hashCode = hashCode * -1521134295 + ScheduleSwitchState.GetHashCode();
            hashCode = hashCode * -1521134295 + RecommendedSwitchState.GetHashCode();
            hashCode = hashCode * -1521134295 + ScheduleActionState.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UTCTimeToCheck);
            hashCode = hashCode * -1521134295 + EqualityComparer<IEnumerable<int>>.Default.GetHashCode(DaysOfMonth);
            return hashCode;
        }

        /// <summary>
        /// Overlays onto this instance each setting the other supplies and leaves the rest
        /// untouched; a null argument changes nothing.
        /// </summary>
        public void Merge(UpdateScheduleXMLData otherXmlData)
        {

            if (otherXmlData == null) return;

            if (otherXmlData.ScheduleSwitchState != null)
            {
                ScheduleSwitchState = otherXmlData.ScheduleSwitchState;

            }

            if (otherXmlData.ScheduleFrequencyState != null)
            {
                ScheduleFrequencyState = otherXmlData.ScheduleFrequencyState;
            }

            if (otherXmlData.DayOfWeekState != null)
            {
                DayOfWeekState = otherXmlData.DayOfWeekState;
            }

            // A null or empty list does not replace the current days.
            if (otherXmlData.DaysOfMonth?.Count() > 0)
            {
                DaysOfMonth = otherXmlData.DaysOfMonth;
            }

            if (otherXmlData.MonthOfYearState != null)
            {
                MonthOfYearState = otherXmlData.MonthOfYearState;
            }

            if (otherXmlData.RecommendedSwitchState != null)
            {
                RecommendedSwitchState = otherXmlData.RecommendedSwitchState;
            }

            if (otherXmlData.ScheduleActionState != null)
            {
                ScheduleActionState = otherXmlData.ScheduleActionState;
            }

            if (otherXmlData.SchedulePackageTypeState != null)
            {
                SchedulePackageTypeState = otherXmlData.SchedulePackageTypeState;
            }

            if (!string.IsNullOrWhiteSpace(otherXmlData.UTCTimeToCheck))
            {
                UTCTimeToCheck = otherXmlData.UTCTimeToCheck;
            }

            if (otherXmlData.WeeksOfMonthState != null)
            {
                WeeksOfMonthState = otherXmlData.WeeksOfMonthState;
            }

            // Package switches are taken only as a pair, and ScheduleSwitchState is then
            // recomputed from them, overriding any value copied above: ON if either switch is on.
            // For example, BIOS off and drivers on gives ON, and both off gives OFF.
            if (otherXmlData.BIOSAndFirmwareSwitchState != null && otherXmlData.DriversAndOtherSwitchState != null)
            {
                BIOSAndFirmwareSwitchState = otherXmlData.BIOSAndFirmwareSwitchState;
                DriversAndOtherSwitchState = otherXmlData.DriversAndOtherSwitchState;
                ScheduleSwitch switchValue = BIOSAndFirmwareSwitchState.IsSwitchOn || DriversAndOtherSwitchState.IsSwitchOn ? ScheduleSwitch.ON : ScheduleSwitch.OFF;
                ScheduleSwitchState = switchValue;
            }
        }

        /// <summary>
        /// Returns 0 when equal, 1 when the difference touches timing or the on/off switch, and -1
        /// when only other settings differ, such as the recommended switch, action, package type or
        /// package switches.
        /// </summary>
        public int Compare(UpdateScheduleXMLData otherXmlData)
        {
            int compareResult = Equals(otherXmlData) ? 0 : -1;
            if (compareResult == -1)
            {
                bool isFrequencyChange = otherXmlData.ScheduleFrequencyState != ScheduleFrequencyState;

                // Day-of-week changes count here only when the other schedule is weekly; under
                // Monthly, a change such as Tuesday to Friday is caught by isNthDayOfWeekChange
                // instead.
                bool isDayOfWeekChange = otherXmlData.ScheduleFrequencyState == ScheduleFrequency.Weekly &&
                    otherXmlData.DayOfWeekState != DayOfWeekState;

                bool isScheduleOnOffChange = otherXmlData.ScheduleSwitchState != ScheduleSwitchState;

                // For monthly schedules, a change to the day, month or week of month counts as a
                // timing change.
                bool isNthDayOfWeekChange = otherXmlData.ScheduleFrequencyState.GetValueOrDefault() == ScheduleFrequency.Monthly &&
                                    (otherXmlData.DayOfWeekState != DayOfWeekState ||
                                     otherXmlData.MonthOfYearState != MonthOfYearState ||
                                     otherXmlData.WeeksOfMonthState != WeeksOfMonthState);


                bool isDateOfMonthChange = otherXmlData.ScheduleFrequencyState.GetValueOrDefault() == ScheduleFrequency.Monthly &&
                                           (otherXmlData.DaysOfMonth != DaysOfMonth ||
                                            otherXmlData.MonthOfYearState != MonthOfYearState);

                // Compared as plain strings, so "02:00" and "2:00" count as different times.
                bool isTimeChange = otherXmlData.UTCTimeToCheck != UTCTimeToCheck;

                if (isScheduleOnOffChange || isFrequencyChange || isDayOfWeekChange || isNthDayOfWeekChange || isDateOfMonthChange || isTimeChange)
                {
                    compareResult = 1;
                }
            }
            return compareResult;
        }

        /// <summary>
        /// Shallow copy: the PackageTypeSwitch objects and the DaysOfMonth sequence are shared with
        /// the original, so changing a switch's flags on the clone also changes the original.
        /// </summary>
        public UpdateScheduleXMLData Clone()
        {
            return (UpdateScheduleXMLData)this.MemberwiseClone();
        }
    }
}
