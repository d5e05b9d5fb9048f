/*
 * Command-line entry point that creates, replaces, enables and disables the add-in's scheduled
 * update tasks. Execute picks a handler from the first argument. The create paths copy a template
 * XML from beside the assembly into a session folder and check its signature. They then strip its
 * Signature elements, fill in trigger times and a reg.exe action, save it, and delete and recreate
 * the task by running schtasks.exe with that file. The enable and disable paths use the managed
 * TaskService API instead: they flip a task's Enabled flag and reset its battery and network
 * conditions. Static fields cache the session folder path and hold the most recently parsed
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.Win32.TaskScheduler;
using Evritra.CertificateValidation;
using Tvsu.Util.Log;

namespace ConfigScheduledTask
{
    /// <summary>
    /// All members are static, so every call shares the same cached paths and argument fields.
    /// </summary>
    public class ConfigScheduledTask
    {
        /// <summary>
        /// These command names are compared with the upper-cased first argument in Execute, so they
        /// have to stay all upper case to ever match.
        /// </summary>
        public const string ENABLED_RUN_ONCE_SCHEDULER_NAME = "ENABLERUNONCE";
        public const string DISABLED_RUN_ONCE_SCHEDULER_NAME = "DISABLERUNONCE";
        public const string CREATE_ONCE_TASK_NAME = "CREATEONCE";
        /// <summary>
        /// Same task path that CreateOnceScheduleTask and the run-once enable and disable commands
        /// spell out as literals; changing the task name means changing those strings too.
        /// </summary>
        public const string RUN_ONCE_SCHEDULER_PATH = @"Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once";
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// Templates are read from a ConfigScheduleTemplate folder next to the executing assembly
        /// and are never edited in place; each update works on a copy in the session folder.
        /// </summary>
        private static string XMLPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigScheduleTemplate", "TVSUUpdateTask.xml");
        private static string XMLWeeklyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigScheduleTemplate", "TVSUUpdateTask_Weekly.xml");
        private static string XMLOncePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConfigScheduleTemplate", "TVSUUpdateTask_Once.xml");
        /// <summary>
        /// Built by plain concatenation, which relies on GetAppDataFolder ending its path with a
        /// directory separator.
        /// </summary>
        private static string tempXMLPath = GetAppDataFolder() + @"TVSUUpdateTask.xml";
        private static string tempWeeklyXMLPath = GetAppDataFolder() + @"TVSUUpdateTask_Weekly.xml";
        private static string tempOnceXMLPath = GetAppDataFolder() + @"TVSUUpdateTask_Once.xml";
        /// <summary>
        /// schtasks.exe is started by its full path in the system directory.
        /// </summary>
        private static string schtaskFile = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        private static string strDate = string.Empty;
        private static string strTime = string.Empty;
        private static string strEnabled = string.Empty;
        private static string strParameter = string.Empty;
        /// <summary>
        /// Static initializers run in textual order, so this assignment runs after the temp-path
        /// initializers above have already called GetAppDataFolder, and it resets the cache to
        /// empty; the next call recomputes the same path.
        /// </summary>
        private static string appDataFoler = string.Empty;

        /// <summary>
        /// Full task paths used for TaskService lookups; they must match the names given to
        /// schtasks in the create commands or the lookups log not found.
        /// </summary>
        private const string WEEKLYTASK_TASKFULLPATH = @"Evritra\Vantage\Schedule\ZenviDex_WeeklyTask";
        private const string DEFERTASK_TASKFULLPATH = @"Evritra\Vantage\Schedule\ZenviDex_DeferTask";

        public static void Execute(string[] args)
        {
            // The session folder must exist before any handler runs, because File.Copy into a
            // missing directory throws.
            if(!Directory.Exists(GetAppDataFolder()))
            {
                Directory.CreateDirectory(GetAppDataFolder());
            }
            ConfigScheduledTask.logger.Info(string.Format("ConfigScheduledTask Execute start"));

            // Only one argument is required here, but CREATE, CREATEWEEK and UPDATE read indexes 1
            // to 3, so those commands need four arguments or an IndexOutOfRangeException leaves
            // Execute.
            if (args != null && args.Length >= 1)
            {
                // Upper-casing makes the command case-insensitive, e.g. "createweek
                // 2017-11-28T19:01:00 Mon true" reaches the CREATEWEEK branch.
                switch (args[0].ToUpper())
                {
                    case "CREATE":
                        {
                            strTime = args[1];
                            strDate = args[2];
                            strParameter = args[3];
                            CreateScheduler(strTime, strDate, strParameter);
                            break;
                        }
                    case "CREATEWEEK":
                        {
                            strTime = args[1];
                            strDate = args[2];
                            strEnabled = args[3];
                            CreateWeeklyScheduleTask(strTime, strDate, strEnabled);
                            break;
                        }

                    case CREATE_ONCE_TASK_NAME:
                        {
                            CreateOnceScheduleTask();
                            break;
                        }
                    case "DISABLE":
                        {
                            DisableScheduler();
                            break;
                        }
                    case "ENABLE":
                        {
                            EnableScheduler(); break;
                        }

                    case "DELETE_LEGACY_TASKS":
                        {
                            DeleteLegacyTasks(); break;
                        }

                    case "UPDATE":
                        {
                            strTime = args[1];
                            strDate = args[2];
                            strParameter = args[3];
                            UpdateScheduler(strTime, strDate, strParameter);
                            break;
                        }
                    case ENABLED_RUN_ONCE_SCHEDULER_NAME:
                        {
                            EnableRunOnceScheduler();
                            break;
                        }
                    case DISABLED_RUN_ONCE_SCHEDULER_NAME:
                        {
                            DisableRunOnceScheduler();
                            break;
                        }
                    // An unrecognized command does nothing.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Runs schtasks synchronously with no window and waits for it to exit. The exit code and
        /// output are not read, so a schtasks failure, such as deleting a task that does not exist,
        /// goes unnoticed here. Only exceptions from starting the process are logged, and they are
        /// not rethrown.
        /// </summary>
        private static void runSchtask(string args)
        {
            try
            {
                logger.Info("Begin schtask, arg: " + args);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                Process schtask = new Process();
                startInfo.FileName = schtaskFile;
                startInfo.Arguments = args;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                schtask.StartInfo = startInfo;
                schtask.Start();
                schtask.WaitForExit();
                schtask.Close();
                logger.Info("End schtask.");
            }
            catch (Exception e)
            {
                logger.Severe("Run schtask error: " + e.Message);
            }
        }

        /// <summary>
        /// Create OnceScheduleTask
        /// </summary>
        public static void CreateOnceScheduleTask()
        {
            // Deletes first and forces it with /f, so /Create registers from a clean state. If
            // UpdateOnceXml removes the temp file after a failed signature check, the /Create
            // below has no file and the task stays deleted.
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once"" /f");
            UpdateOnceXml();
            runSchtask(@"/Create /TN ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once"" /XML """ + tempOnceXMLPath + @""" /F");
        }

        /// <summary>
        /// Revise the once Schedule XML file, set schedule task's start time to now + 5 minutes, end time to now + 12 hours
        /// </summary>
        public static void UpdateOnceXml()
        {
            try
            {
                // Overwrite is on so a copy left over from an earlier run is replaced rather than
                // causing an exception.
                File.Copy(XMLOncePath, tempOnceXMLPath, true);

                if (File.Exists(tempOnceXMLPath))
                {
                    string xmlSource = File.ReadAllText(tempOnceXMLPath, Encoding.UTF8);
                    XMLFileValidator trustCompany = new XMLFileValidator();

                    XmlDocument doc = new XmlDocument();
                    //disable the xml resolver
                    doc.XmlResolver = null;
                    // Whitespace is preserved so the document still matches the exact bytes that
                    // were signed when the signature is checked.
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(xmlSource);

                    // Edits are made only when the validator returns Pass; any other status
                    // deletes the temp copy so schtasks cannot register it.
                    if (trustCompany.GetTrustStatus(doc) == TrustStatus.Pass)
                    {
                        XmlElement xRoot = doc.DocumentElement;
                        //delete signature Elements
                        foreach (System.Xml.XmlNode child in xRoot.ChildNodes)
                        {
                            // The Signature element is dropped before editing, since the edited
                            // document would no longer match it.
                            if (child.Name == "Signature")
                            {
                                child.ParentNode.RemoveChild(child);
                            }
                        }
                        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                        ns.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                        // Worked example: a call at 10:00:00 gives a StartBoundary and
                        // registration date of ...T10:05:00 and an EndBoundary of ...T22:05:00;
                        // format "s" writes local time without an offset.
                        DateTime currentDate = (DateTime.Now);
                        currentDate = currentDate.AddMinutes(5);

                        DateTime startTime = currentDate;
                        DateTime endTime = currentDate;
                        endTime = endTime.AddHours(12);

                        xRoot.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", ns).InnerText = startTime.ToString("s");
                        xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:TimeTrigger//ns:StartBoundary", ns).InnerText = startTime.ToString("s");
                        xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:TimeTrigger//ns:EndBoundary", ns).InnerText = endTime.ToString("s");

                        //set the reg command: reg add hklm\SOFTWARE\Evritra\SystemUpdateAddin\scheduler  /v start /t reg_dword /d 2 /f /reg:32 
                        xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", ns).InnerText = @"%windir%\System32\reg.exe";
                        // The run-once action writes the value 2, whereas the weekly template's
                        // action writes 1.
                        xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", ns).InnerText = @"add hklm\SOFTWARE\Evritra\SystemUpdateAddin\scheduler  /v start /t reg_dword /d 2 /f /reg:32";

                        doc.Save(tempOnceXMLPath);

                    }
                    else
                    {
                        // A template that fails validation leaves no temp file behind.
                        File.Delete(tempOnceXMLPath);
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Create WeeklyScheduleTask
        /// </summary>
        /// <param name="date">Sun, Mon, Tue, Wed, Thu, Fri, Sat</param>
        /// <param name="time">e.g.: 2017-11-28T19:01:00.0000000</param>
        /// <param name="enabled">true or false</param>
        public static void CreateWeeklyScheduleTask(string time, string date, string enabled)
        {
            // Runs in three steps: delete the old task, rewrite the XML, then register it.
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\ZenviDex_WeeklyTask"" /f");
            UpdateWeeklyXml(time, date, enabled);
            // Conditions are applied only after this /Create, because the next call looks up the
            // registered task and just logs if it is absent.
            runSchtask(@"/Create /TN ""Evritra\Vantage\Schedule\ZenviDex_WeeklyTask"" /XML """ + tempWeeklyXMLPath + @""" /F");
            //The 'disallow start if on battery' and 'stop if going on battery' settings are set to true as default for Weekly Schedule task
            UpdateScheduleTaskConditions(WEEKLYTASK_TASKFULLPATH);
        }

        /// <summary>
        /// Revise the WeeklyScheduleTask xml 
        /// </summary>
        /// <param name="time">e.g.: 2017-11-28T19:01:00.0000000</param>
        /// <param name="date">Sun, Mon, Tue, Wed, Thu, Fri, Sat</param>
        /// <param name="enabled">true or false</param>
        public static void UpdateWeeklyXml(string time, string date, string enabled)
        {
            try
            {
                // The weekly template is copied with overwrite, as in UpdateOnceXml, so the edits
                // always start from the original file.
                File.Copy(XMLWeeklyPath, tempWeeklyXMLPath, true);

                if (File.Exists(tempWeeklyXMLPath))
                {
                    string xmlSource = File.ReadAllText(tempWeeklyXMLPath, Encoding.UTF8);
                    XMLFileValidator trustCompany = new XMLFileValidator();

                    XmlDocument doc = new XmlDocument();
                    //disable the xml resolver
                    doc.XmlResolver = null;
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(xmlSource);

                    if (trustCompany.GetTrustStatus(doc) == TrustStatus.Pass)
                    {
                        XmlElement xRoot = doc.DocumentElement;
                        //delete signature Elements
                        foreach (System.Xml.XmlNode child in xRoot.ChildNodes)
                        {
                            if (child.Name == "Signature")
                            {
                                child.ParentNode.RemoveChild(child);
                            }
                        }
                        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                        ns.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                        xRoot.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", ns).InnerText = time;
                        // The time string is written verbatim into both the registration date and
                        // the trigger start, so it must already be in the Task Scheduler date-time
                        // form.
                        xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:StartBoundary", ns).InnerText = time;

                        // Takes the first child of ScheduleByWeek and replaces its contents with
                        // one element named after the date argument. For example, "Mon" leaves a
                        // single <Mon/>, so the task runs on exactly one weekday. A missing
                        // ScheduleByWeek node throws here, and the exception is swallowed below.
                        XmlNode xmlnode = xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:ScheduleByWeek", ns).FirstChild;

                        // The element is created in the task namespace; otherwise it would be
                        // written with an empty namespace declaration. A date string that is not a
                        // valid XML name throws.
                        XmlElement childNode = doc.CreateElement(date, @"http://schemas.microsoft.com/windows/2004/02/mit/task");

                        if (xmlnode != null)
                        {
                            // RemoveAll clears both the child elements and the attributes before
                            // the single weekday is appended.
                            xmlnode.RemoveAll();
                            xmlnode.AppendChild(childNode);
                        }

                        //set the reg command: reg add hklm\SOFTWARE\Evritra\SystemUpdateAddin\scheduler  /v start /t reg_dword /d 1 /f /reg:32
                        xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", ns).InnerText = @"%windir%\System32\reg.exe";
                        xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", ns).InnerText = @"add hklm\SOFTWARE\Evritra\SystemUpdateAddin\scheduler  /v start /t reg_dword /d 1 /f /reg:32";
                        // The enabled argument is written as given, so it has to be the literal
                        // text the schema accepts, "true" or "false".
                        xRoot.SelectSingleNode("//ns:Task//ns:Settings//ns:Enabled", ns).InnerText = enabled;
                        doc.Save(tempWeeklyXMLPath);
                    }
                    else
                    {
                        File.Delete(tempWeeklyXMLPath);
                    }
                }
            }
            catch (Exception)
            {
            }


        }

        /// <summary>
        /// Create new sheduler that when scheduling time is up needing to run Tvsu exe.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="date"></param>
        /// <param name="parameter"></param>
        public static void CreateScheduler(string time, string date, string parameter)
        {
            // Deletes before rewriting the XML, so if UpdateXML throws, the task is already gone
            // and the exception propagates to the caller.
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask"" /f");
            UpdateXML(time, date, parameter);
            logger.Info(string.Format("UpdateXML(time, date, parameter)"));
            runSchtask(@"/Create /TN ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask"" /XML """ + tempXMLPath + @""" /F");
        }

        /// <summary>
        /// Update scheduling time
        /// </summary>
        /// <param name="time"></param>
        /// <param name="date"></param>
        /// <param name="parameter"></param>
        public static void UpdateScheduler(string time, string date, string parameter)
        {
            // Unlike CreateScheduler, this rewrites the XML first; an exception in UpdateXML stops
            // the method before the delete, so the existing task is kept.
            UpdateXML(time, date, parameter);
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask"" /f");
            runSchtask(@"/Create /TN ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask"" /XML """ + tempXMLPath + @""" /F");
        }

        public static void DeleteLegacyTasks()
        {
            // Removes two older task names; if they are absent, schtasks just fails silently as
            // far as this code sees.
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_TVSUUpdateTask"" /f");
            runSchtask(@"/delete /tn ""Evritra\Vantage\Schedule\EvritraSystemUpdateAddin_TVSUUpdateTask_Weekly"" /f");
        }

        /// <summary>
        /// disable sheduler
        /// </summary>
        public static void DisableScheduler()
        {
            // Both the weekly and the defer task are disabled, and each also has its battery and
            // network conditions reset to true.
            EnableWeeklyScheduler(false);
            EnableDeferScheduler(false);
        }

        /// <summary>
        /// Enable sheduler
        /// </summary>
        public static void EnableScheduler()
        {
            EnableWeeklyScheduler();
            EnableDeferScheduler();
        }

        /// <summary>
        /// Update scheduled task status with provided input
        /// </summary>
        /// <param name="taskFullPath"></param>
        public static void UpdateScheduleTaskConditions(string taskFullPath, bool disallowStartIfOnBatteries = true, bool stopIfGoingOnBatteries = true, bool runOnlyIfNetworkAvailable = true)
        {
            // The defaults set all three conditions to true. A task that is not registered is only
            // logged.
            using (TaskService ts = new TaskService())
            {
                //check if the task exists and update the conditions accordingly
                using (Task task = ts.GetTask(taskFullPath))
                {
                    if (task != null)
                    {
                        UpdateTaskConditions(task, disallowStartIfOnBatteries, stopIfGoingOnBatteries, runOnlyIfNetworkAvailable);

                        logger.Info(string.Format($"UpdateScheduleTaskConditions - Task {taskFullPath} conditions were updated"));
                    }
                    else
                    {
                        logger.Info(string.Format($"UpdateScheduleTaskConditions - {taskFullPath} was not found!"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the task is registered and its LastRunTime year is 1999; a
        /// missing task or any other year gives false.
        /// </summary>
        public static bool PluginRunOnceTaskExistsAndNeverRan(string taskFullPath)
        {
            using (TaskService ts = new TaskService())
            {
                using (Task task = ts.GetTask(taskFullPath))
                {
                    if (task != null)
                    {
                        //This year (1999) is a result of the default value being assigned to the LastRunTime
                        if (task.LastRunTime.Year == 1999)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Update scheduled task status with provided input
        /// </summary>
        /// <param name="taskFullPath"></param>
        /// <param name="statusToSet"></param>
        private static void UpdateScheduleTaskStatus(string taskFullPath, bool statusToSet)
        {
            using (TaskService ts = new TaskService())
            {
                //check if the task exists and update the status accordingly
                using (Task task = ts.GetTask(taskFullPath))
                {
                    // Null means the path does not name a registered task; nothing is changed in
                    // that case.
                    if (task != null)
                    {
                        task.Enabled = statusToSet;
                        logger.Info(string.Format($"UpdateScheduleTaskStatus - Task {taskFullPath} status was changed to: {(task.Enabled ? "enabled" : "disabled")}"));
                    }
                    else
                    {
                        logger.Info(string.Format($"UpdateScheduleTaskStatus - {taskFullPath} was not found!"));
                    }
                }
            }
        }

        /// <summary>
        /// Update Task Conditions
        /// </summary>
        /// <param name="taskToChangeStatus"></param>
        /// <param name="disallowStartIfOnBatteries"></param>
        /// <param name="stopIfGoingOnBatteries"></param>
        /// <param name="runOnlyIfNetworkAvailable"></param>
        /// <returns></returns>
        public static Task UpdateTaskConditions(Task taskToChangeStatus, bool disallowStartIfOnBatteries, bool stopIfGoingOnBatteries, bool runOnlyIfNetworkAvailable)
        {
            //change the condition settings for the needed option
            taskToChangeStatus.Definition.Settings.DisallowStartIfOnBatteries = disallowStartIfOnBatteries;
            // Only the Settings on the in-memory Definition are changed here; none of them takes
            // effect until the RegisterChanges call below.
            taskToChangeStatus.Definition.Settings.StopIfGoingOnBatteries = stopIfGoingOnBatteries;
            taskToChangeStatus.Definition.Settings.RunOnlyIfNetworkAvailable = runOnlyIfNetworkAvailable;

            //changes the task with the new conditions
            taskToChangeStatus.RegisterChanges();

            // Returns the same instance that was passed in.
            return taskToChangeStatus;
        }

        /// <summary>
        /// Unlike the once and weekly variants, this has no try/catch, so a missing template, a
        /// missing node or a validator exception propagates out of Execute.
        /// </summary>
        public static void UpdateXML(string time, string date, string parameter)
        {
            logger.Info(string.Format($"XMLPath in {XMLPath}"));
            logger.Info(string.Format($"tempXMLPath in {tempXMLPath}"));
            File.Copy(XMLPath, tempXMLPath, true);

            if (File.Exists(tempXMLPath))
            {
                string xmlSource = File.ReadAllText(tempXMLPath, Encoding.UTF8);
                XMLFileValidator trustCompany = new XMLFileValidator();

                XmlDocument doc = new XmlDocument();
                //disable the xml resolver
                doc.XmlResolver = null;
                doc.PreserveWhitespace = true;
                doc.LoadXml(xmlSource);

                if (trustCompany.GetTrustStatus(doc) == TrustStatus.Pass)
                {
                    XmlElement xRoot = doc.DocumentElement;
                    //delete signature Elements
                    foreach (System.Xml.XmlNode child in xRoot.ChildNodes)
                    {
                        if (child.Name == "Signature")
                        {
                            child.ParentNode.RemoveChild(child);
                        }
                    }
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("ns", "http://schemas.microsoft.com/windows/2004/02/mit/task");

                    xRoot.SelectSingleNode("//ns:Task//ns:RegistrationInfo//ns:Date", ns).InnerText = time;
                    xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:StartBoundary", ns).InnerText = time;
                    // The date argument becomes the single day-of-month value of the monthly
                    // trigger, e.g. "15" for the fifteenth.
                    xRoot.SelectSingleNode("//ns:Task//ns:Triggers//ns:CalendarTrigger//ns:ScheduleByMonth//ns:DaysOfMonth//ns:Day", ns).InnerText = date;
                    xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Command", ns).InnerText = @"%windir%\System32\reg.exe";
                    // The parameter argument is used as the complete reg.exe argument string.
                    xRoot.SelectSingleNode("//ns:Task//ns:Actions//ns:Exec//ns:Arguments", ns).InnerText = parameter;
                    doc.Save(tempXMLPath);
                }
                else
                {
                    File.Delete(tempXMLPath);
                }
            }
        }

        public static string GetAppDataFolder()
        {
            // The null test is needed because the static path initializers call this before this
            // field's own initializer has run.
            if (appDataFoler != null && appDataFoler != string.Empty)
            {
                return appDataFoler;
            }

            // A trailing separator is appended because callers add file names by plain
            // concatenation.
            appDataFoler = Path.Combine(Telrevex.Util.Utilities.AddinDataFolder, "session") + Path.DirectorySeparatorChar;
            return appDataFoler;
        }

        public static void DisableRunOnceScheduler()
        {
            // Uses schtasks /change rather than TaskService, and leaves the task's conditions as
            // they are.
            runSchtask(@"/change /disable /tn ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once""");
        }

        public static void EnableRunOnceScheduler()
        {
            runSchtask(@"/change /enable /tn ""Evritra\Vantage\Schedule\ZenviDex_TVSUUpdateTask_Once""");
        }

        /// <summary>
        /// Enable/disable Weekly scheduler
        /// </summary>
        /// <param name="isEnabled"></param>
        private static void EnableWeeklyScheduler(bool isEnabled = true)
        {
            // The status is set first; UpdateScheduleTaskConditions then opens its own
            // TaskService, looks the task up again and resets the conditions to their defaults.
            UpdateScheduleTaskStatus(WEEKLYTASK_TASKFULLPATH, isEnabled);
            UpdateScheduleTaskConditions(WEEKLYTASK_TASKFULLPATH);
        }

        /// <summary>
        /// Enable/disable Defer task scheduler
        /// </summary>
        /// <param name="isEnabled"></param>
        private static void EnableDeferScheduler(bool isEnabled = true)
        {
            // Same two steps as the weekly task, applied to the defer task path.
            UpdateScheduleTaskStatus(DEFERTASK_TASKFULLPATH, isEnabled);
            UpdateScheduleTaskConditions(DEFERTASK_TASKFULLPATH);
        }
    }
}
