/*
 * Keeps one weekly update task in a fixed Task Scheduler folder in step with a schedule XML file.
 * CreateTaskSchedule runs under a static lock. It either syncs the existing task's enabled state
 * into the XML, or rebuilds the task from the saved XML or a freshly chosen time, and subclass
 * policy hooks may then rebuild it again for a day-of-week policy. Trigger times sit on a fixed
 * 2000-01-01 date, so only the hour, minute and second matter. The default day is the next
 * weekday, and ChangeScheduleTime picks a random time within an hour range and writes it to both
 * the task and the XML.
 */
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.Vantage.SystemUpdateAddin.PayloadTypes;
using Evritra.Vantage.SystemUpdateAddin.Wrappers;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;
using DayOfWeek = System.DayOfWeek;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public abstract class ScheduleUpdateBaseAgent
    {
        public const string ScheduleWeeklyTaskName = "ZenviDex_WeeklyTask";
        public const string ScheduleTaskPath = "\\Evritra\\Vantage\\Schedule";
        /// <summary>
        /// Joins the folder and the task name with a single backslash, giving the task's full
        /// scheduler path.
        /// </summary>
        public static string ScheduleTaskFullPath => ScheduleTaskPath + "\\" + ScheduleWeeklyTaskName;
        protected readonly ITool_ScheduleWrapper _Tool_Schedule;
        protected readonly IFileWrapper _File;
        protected readonly IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        protected readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;
        protected readonly IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;
        protected readonly Tvsu.Util.Log.ITvsuLogger _Logger;

        public ScheduleUpdateBaseAgent(ITool_ScheduleWrapper tool_Schedule, IFileWrapper file, IScheduleUpdateXMLReader scheduleUpdateXMLReader, IConfigScheduleTaskSubscription configScheduleTaskSubscription, IScheduleUpdateActiveHours scheduleUpdateActiveHours, Tvsu.Util.Log.ITvsuLogger logger)
        {
            _Tool_Schedule = tool_Schedule;
            _File = file;
            _ScheduleUpdateXMLReader = scheduleUpdateXMLReader;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _ScheduleUpdateActiveHours = scheduleUpdateActiveHours;
            _Logger = logger;
        }

        /// <summary>
        /// Saved XML data is used only when it has both a time and a day; otherwise the day and
        /// time come from DefaultGetSchedulerTriggerTime. Active hours are recorded only on that
        /// fallback path, and only when recordActiveHour is true.
        /// </summary>
        protected virtual ScheduleTrigger GetSchedulerTriggerTime(string triggerTime = null, UpdateScheduleXMLData savedXmlData = null, bool recordActiveHour = false)
        {
            ScheduleTrigger result = null;
            if (savedXmlData != null && savedXmlData.UTCTimeToCheck != null && savedXmlData.DayOfWeekState != null)
            {
                result = ScheduleTrigger.CreateWeeklyTrigger(savedXmlData.UTCTimeToCheck, "00:00:00", savedXmlData.DayOfWeekState.Value);
            }
            else
            {
                DefaultGetSchedulerTriggerTime(out var dayOfWeek, out var startTimeDate);
                result = ScheduleTrigger.CreateWeeklyTrigger(startTimeDate.ToString("s"), "00:00:00", dayOfWeek.ToDaysOfWeek());
                if (recordActiveHour)
                {
                    RecordActiveHours();
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the active-hour range as a session record, such as "Start:8;End:17", with -1 for
        /// both values when the setting could not be read. Any exception is logged and swallowed,
        /// so task creation continues.
        /// </summary>
        private void RecordActiveHours()
        {
            try
            {
                var activeHourSetting = _ScheduleUpdateActiveHours.GetActiveHourSetting();
                int startHour = -1;
                int endHour = -1;
                if (activeHourSetting.Success)
                {
                    startHour = activeHourSetting.ActiveHourStart;
                    endHour = activeHourSetting.ActiveHourEnd;
                }
                string hourString = string.Format("Start:{0};End:{1}", startHour, endHour);
                SessionRecord.SetRecord("ActiveHours", hourString, new FileWrapper(), new XDocumentWrapper());
                _Logger.Info("Active hours recorded: " + hourString);
            }
            catch (Exception e)
            {
                _Logger.Severe("Record active hours exception: " + e.Message);
            }
        }

        /// <summary>
        /// DateTime.MinValue means no time was configured. In that case the hour is random from 9
        /// to 17 (Random.Next excludes 18), and the minute and second are taken from the current
        /// clock.
        /// </summary>
        protected virtual ScheduleTrigger GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {
            var triggerTime = autoUpdateScheduleDayOfWeek.AutoUpdateTriggerTime;
            if (triggerTime == DateTime.MinValue)
            {
                var random = new Random();
                var now = DateTime.Now;
                triggerTime = new DateTime(2000, 1, 1, random.Next(9, 18), now.Minute, now.Second);
            }
            var dayOfWeek = autoUpdateScheduleDayOfWeek.DayOfWeek.ToDaysOfWeek();
            return ScheduleTrigger.CreateWeeklyTrigger(triggerTime.ToString("s"), "00:00:00", dayOfWeek);
        }

        /// <summary>
        /// With no old or no new data the result defaults to enabled and xmlData is left untouched.
        /// Otherwise the saved schedule switch is copied into xmlData, the recommended switch is
        /// forced off whenever the schedule is off, and the package-type switches are carried over.
        /// </summary>
        protected virtual bool IsTaskEnabled(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData)
        {
            bool isEnabled = true;
            if (xmlData != null && oldXMLData != null)
            {
                xmlData.ScheduleSwitchState = oldXMLData.ScheduleSwitchState;
                if (xmlData.ScheduleSwitchState == ScheduleSwitch.OFF)
                {
                    xmlData.RecommendedSwitchState = RecommendedSwitch.OFF;
                }
                else
                {
                    xmlData.RecommendedSwitchState = oldXMLData.RecommendedSwitchState;
                }
                isEnabled = xmlData.ScheduleSwitchState == ScheduleSwitch.ON;
                ConfigPackageTypeSwitch(oldXMLData, xmlData, isEnabled);
            }
            return isEnabled;
        }

        protected virtual ScheduleUpdateActiveHoursResult GetScheduleUpdateActiveHours()
        {
            return _ScheduleUpdateActiveHours.GetChangeSchedulerTime();
        }

        /// <summary>
        /// Returns true on the first subscription named "ScheduleEvent" whose argument JSON
        /// contains the weekly task name as a substring; a null subscription list yields false.
        /// </summary>
        public bool ScheduleEventRegisted()
        {
            bool registed = false;
            EventSubscription[] events = EventHelper.GetEventSubscription();
            if (events != null)
            {
                foreach (var e in events)
                {
                    if (e != null && e.Name != null && e.Name.Equals("ScheduleEvent") && e.SubscriptionArgsJson != null && e.SubscriptionArgsJson.Contains(ScheduleWeeklyTaskName))
                    {
                        registed = true;
                        break;
                    }
                }
            }
            return registed;
        }

        /// <summary>
        /// Static, so every agent instance shares this lock, and concurrent CreateTaskSchedule
        /// calls run one at a time.
        /// </summary>
        private static readonly object CreateTaskScheduleLock = new object();

        public void CreateTaskSchedule()
        {
            lock (CreateTaskScheduleLock)
            {
                bool taskSchedulerExist = _Tool_Schedule.IsExists(ScheduleWeeklyTaskName, ScheduleTaskPath);
                bool isMonthOrDayPolicy;
                // Asks the subclass whether the task must be rebuilt; isMonthOrDayPolicy also
                // tells whether the saved time may be reused.
                bool taskNeedRecreate = NeedRecreate(out isMonthOrDayPolicy);

                // An existing task that needs no rebuild is only synced. Otherwise the task is
                // recreated, keeping the saved time and day only when no month or day policy
                // applies.
                if (taskSchedulerExist && !taskNeedRecreate)  //taskScheduler exists
                {
                    UpdateTask();
                }
                else
                {
                    CreateNewTaskSchedule(!isMonthOrDayPolicy);
                }

                // A second pass runs only when the day-of-week policy has not already run, the
                // old-policy update succeeds, and no month or day policy exists. It then rebuilds
                // the task on the policy's day, or on a fresh default time.
                var autoUpdateScheduleDayOfWeek = AutoUpdateScheduleDayOfWeekTask();
                if (!autoUpdateScheduleDayOfWeek.IsMonthOrDayPolicyWasRunned && UpdateTaskScheduleForOldPolicy() && !IsExistsMonthOrDayPolicy())
                {
                    if (autoUpdateScheduleDayOfWeek.IsAutoUpdateScheduleDayOfWeek)
                    {
                        CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeek);
                    }
                    else
                    {
                        CreateNewTaskSchedule(false);
                    }
                }
            }
        }

        /// <summary>
        /// Checks for the task under ConfigScheduleTaskSubscription.WeeklyTaskName, and when it
        /// exists, removes it by unregistering its schedule event.
        /// </summary>
        public void DeleteScheduleTaskForLDM()
        {
            if (_Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.WeeklyTaskName, ScheduleTaskPath))
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
            }
        }

        public void DeleteDeferTask()
        {
            if (IsDeferTaskExist())
            {
                EventHelper.UnRegisterScheduleEvent(ConfigScheduleTaskSubscription.DeferTaskName);
            }
        }

        protected abstract AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask();
        protected abstract bool NeedRecreate(out bool groupPolicyUpdated);
        protected abstract bool UpdateTaskScheduleForOldPolicy();
        protected abstract bool IsExistsMonthOrDayPolicy();

        public bool IsDeferTaskExist()
        {
            return _Tool_Schedule.IsExists(ConfigScheduleTaskSubscription.DeferTaskName, ScheduleTaskPath);
        }

        /// <summary>
        /// Random.Next excludes endHour, so start 8 and end 17 yields an hour from 8 to 16.
        /// startHour must not exceed endHour, and the chosen hour must be a valid 0–23 clock hour
        /// for the DateTime.
        /// </summary>
        public void ChangeScheduleTime(int startHour, int endHour, bool addDay)
        {
            Random random = new Random();
            int startHourNew = startHour;
            if (startHour != endHour)
            {
                startHourNew = random.Next(startHour, endHour);
            }
            int minute = random.Next(0, 60);
            int second = random.Next(0, 60);
            DateTime date = new DateTime(2000, 1, 1, startHourNew, minute, second);
            string startDate = date.ToString("s");
            // With a saved XML file the task and the file are both updated; without one only the
            // task is recreated.
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                var scheduleTrigger = GetSchedulerTriggerTime(startDate);
                // The trigger's time is replaced with the randomly chosen time, while its day
                // keeps the default or the saved value.
                scheduleTrigger.TriggerTime = date;

                var oldXmlData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                // The saved day is applied only for weekly frequency. With addDay, the first saved
                // day moves to the next weekday, for example Friday becomes Monday; with no saved
                // day it becomes Monday.
                if (oldXmlData.ScheduleFrequencyState == ScheduleFrequency.Weekly)
                {
                    scheduleTrigger.DaysOfWeek = oldXmlData.DayOfWeekState;
                    if (addDay)
                    {
                        DaysOfWeek newDayOfWeek = DaysOfWeek.Monday;
                        if (oldXmlData.DayOfWeekState != null)
                        {
                            var oldDayOfWeek = oldXmlData.DayOfWeekState.Value.ToDayOfWeek().FirstOrDefault();
                            newDayOfWeek = AddDayOfWeek(oldDayOfWeek).ToDaysOfWeek();
                        }
                        oldXmlData.DayOfWeekState = newDayOfWeek;
                        scheduleTrigger.DaysOfWeek = oldXmlData.DayOfWeekState;
                    }
                }

                _Logger.Info("Reset schedule task time to " + date.ToString("s"));
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(scheduleTrigger, true);
                // Writes the new time as HH:mm:ss, for example 14:05:09, which is the same field
                // GetSchedulerTriggerTime later reads back.
                oldXmlData.UTCTimeToCheck = date.Hour.ToString("00") + ":" + date.Minute.ToString("00") + ":" + date.Second.ToString("00");
                _ScheduleUpdateXMLReader.UpdateXml(oldXmlData);
            }
            else
            {
                // Without saved XML the day comes from the default calculation and only the time
                // is overridden.
                var scheduleTrigger = GetSchedulerTriggerTime();
                scheduleTrigger.TriggerTime = date;
                _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(scheduleTrigger, true);
            }
        }

        public TaskScheduler.IRegisteredTask GetWeeklyScheduleTask()
        {
            return _Tool_Schedule.GetAutoUpdateTaskSchedule();
        }

        /// <summary>
        /// The hour, minute and second come from the existing task's next run time when it has one.
        /// Otherwise the hour is random from 9 to 17 and the minute and second come from now. An
        /// active-hours result can still replace the hour. The day is the weekday after today, for
        /// example Thursday gives Friday.
        /// </summary>
        protected void DefaultGetSchedulerTriggerTime(out DayOfWeek dayOfWeek, out DateTime startTimeDate)
        {
            TaskWrapper task = _Tool_Schedule.GetAutoUpdateTask();
            var now = DateTime.Now;
            var systemDayOfWeek = now.DayOfWeek;
            dayOfWeek = AddDayOfWeek(systemDayOfWeek);

            Random random = new Random();
            int startHour = random.Next(9, 18);
            int minute = now.Minute;
            int second = now.Second;

            if (task != null && task.NextRunTime != DateTime.MinValue)
            {
                startHour = task.NextRunTime.Hour;
                minute = task.NextRunTime.Minute;
                second = task.NextRunTime.Second;
            }

            var scheduleUpdateActiveHoursResult = GetScheduleUpdateActiveHours();
            if (scheduleUpdateActiveHoursResult.NeedChangeSchedulerTime)
            {
                _Logger.Info(string.Format("Compared with Windows active hour setting. Need to skip current schedule task and reset schedule task time, new time between {0} and {1}, change day is {2}",
                    scheduleUpdateActiveHoursResult.ModifiedHourStart, scheduleUpdateActiveHoursResult.ModifiedHourEnd, scheduleUpdateActiveHoursResult.AddDay));

                // Equal bounds use that hour directly; otherwise the hour is random from
                // ModifiedHourStart up to, but not including, ModifiedHourEnd.
                if (scheduleUpdateActiveHoursResult.ModifiedHourStart == scheduleUpdateActiveHoursResult.ModifiedHourEnd)
                {
                    startHour = scheduleUpdateActiveHoursResult.ModifiedHourStart;
                }
                else
                {
                    startHour = random.Next(scheduleUpdateActiveHoursResult.ModifiedHourStart, scheduleUpdateActiveHoursResult.ModifiedHourEnd);
                }
            }

            startTimeDate = new DateTime(2000, 1, 1, startHour, minute, second);
        }

        /// <summary>
        /// Reads the previous settings from the main XML, then the plugin XML, and falls back to an
        /// empty path for ReadXMLOrDefault. It then rebuilds the XML from the live task, so the
        /// file mirrors the task's trigger.
        /// </summary>
        private void UpdateTask()
        {
            string xmlPath = string.Empty;
            string xmlPluginPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                xmlPath = _ScheduleUpdateXMLReader.UpdateScheduleXmlPath;
            }
            else if (_File.Exists(xmlPluginPath))
            {
                xmlPath = xmlPluginPath;
            }
            var oldXMLData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(xmlPath);
            UpdateScheduleXMLData xmlData = null;
            var task = _Tool_Schedule.GetAutoUpdateTask();
            // Only a task carrying the weekly task name supplies new data; otherwise xmlData stays
            // null when it is passed to UpdateXml.
            if (task != null && task.Name.Equals(ScheduleWeeklyTaskName))
            {
                xmlData = task.ToUpdateScheduleXMLData();
                bool isTaskEnabled = IsTaskEnabled(oldXMLData, xmlData);
                // The task's enabled state is changed only when it differs from the state derived
                // from the saved switches.
                if (isTaskEnabled != task.Enabled)
                {
                    _ConfigScheduleTaskSubscription.EnableAutoUpdateTaskSchedule(isTaskEnabled);
                }
            }
            _ScheduleUpdateXMLReader.UpdateXml(xmlData);
        }

        /// <summary>
        /// When the old data has neither package-type switch, both are created to match the task's
        /// enabled state and are marked inactive. Otherwise the old switches are reused, and both
        /// are turned off when the task is disabled. Exceptions are logged and may leave xmlData
        /// partly set.
        /// </summary>
        private void ConfigPackageTypeSwitch(UpdateScheduleXMLData oldXMLData, UpdateScheduleXMLData xmlData, bool isTaskEnabled)
        {
            try
            {
                if (oldXMLData.DriversAndOtherSwitchState == null && oldXMLData.BIOSAndFirmwareSwitchState == null)
                {
                    xmlData.DriversAndOtherSwitchState = new PackageTypeSwitch() { IsSwitchOn = isTaskEnabled, IsSwitchActive = false };
                    xmlData.BIOSAndFirmwareSwitchState = new PackageTypeSwitch() { IsSwitchOn = isTaskEnabled, IsSwitchActive = false };
                }
                else
                {
                    xmlData.DriversAndOtherSwitchState = oldXMLData.DriversAndOtherSwitchState;
                    xmlData.BIOSAndFirmwareSwitchState = oldXMLData.BIOSAndFirmwareSwitchState;
                    if (!isTaskEnabled)
                    {
                        xmlData.DriversAndOtherSwitchState.IsSwitchOn = false;
                        xmlData.BIOSAndFirmwareSwitchState.IsSwitchOn = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.Severe("Exception when configuring package type switch: " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters here: the old XML is read before the file is deleted, and it supplies the
        /// previous switch states. When keepScheduledTime is true it also supplies the saved time
        /// and day. The task is created first, and then a fresh XML file is written from the
        /// trigger.
        /// </summary>
        private void CreateNewTaskSchedule(bool keepScheduledTime = false)
        {
            var oldXmlData = CheckAndDeleteUpdateScheduleXML();
            var scheduleTrigger = GetSchedulerTriggerTime(null, keepScheduledTime ? oldXmlData : null, true);
            var xmlData = scheduleTrigger.ToXMLData();
            bool isTaskEnabled = IsTaskEnabled(oldXmlData, xmlData);
            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(scheduleTrigger, isTaskEnabled);
            _ScheduleUpdateXMLReader.CreateXML(xmlData);
        }

        /// <summary>
        /// Follows the same delete, create and write sequence as CreateNewTaskSchedule, but the
        /// time and day come from the day-of-week policy.
        /// </summary>
        private void CreateNewTaskScheduleForAutoUpdateScheduleDayOfWeek(AutoUpdateScheduleDayOfWeekWrapper autoUpdateScheduleDayOfWeek)
        {
            var oldXmlData = CheckAndDeleteUpdateScheduleXML();
            var scheduleTrigger = GetSchedulerTriggerTimeForAutoUpdateScheduleDayOfWeek(autoUpdateScheduleDayOfWeek);
            var xmlData = scheduleTrigger.ToXMLData();
            bool isTaskEnabled = IsTaskEnabled(oldXmlData, xmlData);
            _ConfigScheduleTaskSubscription.CreateAutoUpdateTaskSchedule(scheduleTrigger, isTaskEnabled);
            _ScheduleUpdateXMLReader.CreateXML(xmlData);
        }

        /// <summary>
        /// Maps each day to the next weekday: Friday and Saturday go to Monday. Sunday is 0 in the
        /// enum, so Sunday plus 1 also gives Monday.
        /// </summary>
        private DayOfWeek AddDayOfWeek(DayOfWeek dw)
        {
            DayOfWeek newDayOfWeek;
            if (dw == DayOfWeek.Friday)
            {
                newDayOfWeek = DayOfWeek.Monday;
            }
            else if (dw == DayOfWeek.Saturday)
            {
                newDayOfWeek = DayOfWeek.Monday;
            }
            else
            {
                newDayOfWeek = dw + 1;
            }
            return newDayOfWeek;
        }

        /// <summary>
        /// Returns null when the file is missing, or when reading or deleting it throws; those
        /// exceptions are swallowed. After this call the main schedule file no longer exists if the
        /// delete succeeded.
        /// </summary>
        private UpdateScheduleXMLData CheckAndDeleteUpdateScheduleXML()
        {
            UpdateScheduleXMLData oldXMLData = null;
            if (_File.Exists(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath))
            {
                _Logger.Info("ScheduleFile does exist, ScheduleTask doesn't exist, Use ScheduleFile create ScheduleTask");
                try
                {
                    oldXMLData = _ScheduleUpdateXMLReader.ReadXMLOrDefault(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                    _File.Delete(_ScheduleUpdateXMLReader.UpdateScheduleXmlPath);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                _Logger.Info("ScheduleFile doesn't exists, ScheduleTask doesn't exists, Random create ScheduleTask " +
                    " and ScheduleFile");
            }
            return oldXMLData;
        }

        /// <summary>
        /// Builds the concrete wrappers and helpers shared by both subclasses. It returns the
        /// commercial agent, which also gets the registry and a policy agent, when the installation
        /// check passes, and the consumer agent otherwise.
        /// </summary>
        public static ScheduleUpdateBaseAgent Create(Common.telrevex_util.IEnvironmentUtilitiesWrapper environmentUtilitiesWrapper)
        {

            ScheduleUpdateBaseAgent agent;
            var task = new Tool_ScheduleWrapper();
            var file = new FileWrapper();
            var envMgr = Tvsu.Environment.EnvironmentManager.Instance;
            
            var logger = Tvsu.Util.Log.TvsuLogger.Instance;
            var configScheduleTaskSubscription = new ConfigScheduleTaskSubscription();
            var registry = new VantageService.Utilities.RegistryUtil.RegistryHelper();
            var scheduleUpdateXMLReader = new ScheduleUpdateXMLReader(file, envMgr, configScheduleTaskSubscription, logger);
            var dofDurationHelper = new ScheduleUpdateActiveHours(registry, task, logger);

            if (Telrevex.Util.EnvironmentUtilities.IsVantageLEInstalled())
            {
                var adPolicyAgent = new ADPolicyAgentWrapper(registry);
                agent = new ScheduleUpdateCommercialAgent(task, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, dofDurationHelper, logger,
                    registry, adPolicyAgent);
            }
            else
            {
                agent = new ScheduleUpdateConsumerAgent(task, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, dofDurationHelper, logger);
            }
            return agent;
        }
    }
}
