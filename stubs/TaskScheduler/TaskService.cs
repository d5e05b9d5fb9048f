// Stand-in for Microsoft.Win32.TaskScheduler (package TaskScheduler, a wrapper of the Windows Task Scheduler service).
// No Task Scheduler service runs here: this one keeps the folders and the tasks registered in them for the life of the
// process, works out when a task's triggers next fire, and runs nothing by itself (the example host runs a task, Run, and
// raises its scheduled event).
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskTriggerType
    {
        Daily = 2,
        Weekly = 3,
        Monthly = 4,
        MonthlyDOW = 5,
        Idle = 6
    }

    public enum TaskActionType
    {
        Execute = 0
    }

    public abstract class Trigger
    {
        public abstract TaskTriggerType TriggerType { get; }

        /// <summary>When the trigger starts: its first day and the time of day it fires at.</summary>
        public DateTime StartBoundary { get; set; } = DateTime.Now;

        public TimeSpan RandomDelay { get; set; }

        /// <summary>Whether the trigger fires on that day (at StartBoundary's time of day).</summary>
        internal virtual bool FiresOn(DateTime day) => false;
    }

    /// <summary>Runs every day from its start.</summary>
    public class DailyTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Daily;

        internal override bool FiresOn(DateTime day) => true;
    }

    public class IdleTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Idle;
    }

    /// <summary>Runs on the days of the week (the add-in's schedule reads them back as the SDK's DaysOfWeek).</summary>
    public class WeeklyTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Weekly;

        public DaysOfWeek DaysOfWeek { get; set; }

        public short WeeksInterval { get; set; } = 1;

        internal override bool FiresOn(DateTime day) => DaysOfWeek.HasFlag(Day(day))
            && (day - StartBoundary.Date).Days / 7 % Math.Max((short)1, WeeksInterval) == 0;

        internal static DaysOfWeek Day(DateTime day) => (DaysOfWeek)(1 << (int)day.DayOfWeek);
    }

    /// <summary>Runs on the days of the months.</summary>
    public class MonthlyTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.Monthly;

        public MonthsOfYear MonthsOfYear { get; set; }

        /// <summary>The days of the month; -1 is the last day.</summary>
        public int[] DaysOfMonth { get; set; }

        internal override bool FiresOn(DateTime day) => MonthsOfYear.HasFlag(Month(day)) && (DaysOfMonth ?? new int[0])
            .Any(d => d == day.Day || d == -1 && day.Day == DateTime.DaysInMonth(day.Year, day.Month));

        internal static MonthsOfYear Month(DateTime day) => (MonthsOfYear)(1 << (day.Month - 1));
    }

    /// <summary>Runs on the days of the weeks of the months.</summary>
    public class MonthlyDOWTrigger : Trigger
    {
        public override TaskTriggerType TriggerType => TaskTriggerType.MonthlyDOW;

        public MonthsOfYear MonthsOfYear { get; set; }

        public DaysOfWeek DaysOfWeek { get; set; }

        public WeeksOfMonth WeeksOfMonth { get; set; }

        internal override bool FiresOn(DateTime day) => MonthsOfYear.HasFlag(MonthlyTrigger.Month(day))
            && DaysOfWeek.HasFlag(WeeklyTrigger.Day(day))
            && ((day.Day - 1) / 7 < 4 && WeeksOfMonth.HasFlag((WeeksOfMonth)(1 << (day.Day - 1) / 7))
                || WeeksOfMonth.HasFlag(WeeksOfMonth.LastWeek) && day.AddDays(7).Month != day.Month);
    }

    public abstract class Action
    {
        public abstract TaskActionType ActionType { get; }
    }

    public class ExecAction : Action
    {
        public ExecAction(string path) => Path = path;

        public string Path { get; set; }

        public override TaskActionType ActionType => TaskActionType.Execute;
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
    }

    public class TaskRegistrationInfo
    {
        public string Author { get; set; }
    }

    public class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; }
        public bool RestartOnIdle { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool StartWhenAvailable { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public IdleSettings IdleSettings { get; } = new IdleSettings();
    }

    public class TaskDefinition : IDisposable
    {
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<Action> Actions { get; } = new List<Action>();

        public void Dispose()
        {
        }
    }

    public class Task : IDisposable
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }
        public TaskDefinition Definition { get; }

        /// <summary>Whether the task may run; kept with the registered task.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>When the task last ran; for a task that has never run the Task Scheduler's 30 Nov 1999.</summary>
        public DateTime LastRunTime { get; private set; } = new DateTime(1999, 11, 30);

        /// <summary>
        /// The next time one of its triggers fires after now (within four years), else DateTime.MinValue, the package's
        /// value for no next run.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                DateTime now = DateTime.Now;
                return Definition.Triggers.Select(trigger =>
                {
                    for (DateTime day = (trigger.StartBoundary > now ? trigger.StartBoundary : now).Date; day < now.AddYears(4); day = day.AddDays(1))
                    {
                        DateTime time = day + trigger.StartBoundary.TimeOfDay;
                        if (time > now && time >= trigger.StartBoundary && trigger.FiresOn(day))
                            return time;
                    }
                    return DateTime.MaxValue;
                }).DefaultIfEmpty(DateTime.MaxValue).Min() is DateTime next && next != DateTime.MaxValue ? next : DateTime.MinValue;
            }
        }

        /// <summary>Runs the task now: here it only records the run, whoever asked for it runs the task's work.</summary>
        public void Run(params string[] parameters)
        {
            LastRunTime = DateTime.Now;
        }

        /// <summary>Registers the changed definition again: the registered task holds this definition already.</summary>
        public void RegisterChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder : IDisposable
    {
        private readonly Dictionary<string, TaskFolder> _folders = new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task> _tasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        internal TaskFolder(string path) => Path = path;

        public string Path { get; }

        /// <summary>The tasks registered in this folder, by name.</summary>
        public TaskCollection Tasks => new TaskCollection(this);

        /// <summary>Creates the folder (and those above it) below this one; subFolderName may hold several levels.</summary>
        public TaskFolder CreateFolder(string subFolderName)
        {
            lock (_folders)
            {
                TaskFolder folder = this;
                foreach (string name in Split(subFolderName))
                {
                    if (!folder._folders.TryGetValue(name, out TaskFolder sub))
                        folder._folders[name] = sub = new TaskFolder(folder.Path.TrimEnd('\\') + "\\" + name);
                    folder = sub;
                }
                return folder;
            }
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            lock (_folders)
                return _tasks[path] = new Task(path, definition);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            lock (_folders)
            {
                if (!_tasks.Remove(name) && exceptionOnNotExists)
                    throw new System.IO.FileNotFoundException("The task " + name + " does not exist in " + Path);
            }
        }

        internal TaskFolder Find(IEnumerable<string> names)
        {
            lock (_folders)
            {
                TaskFolder folder = this;
                foreach (string name in names)
                {
                    if (!folder._folders.TryGetValue(name, out folder))
                        return null;
                }
                return folder;
            }
        }

        internal Task FindTask(string name)
        {
            lock (_folders)
                return _tasks.TryGetValue(name, out Task task) ? task : null;
        }

        internal Task[] AllTasks()
        {
            lock (_folders)
                return _tasks.Values.ToArray();
        }

        internal static string[] Split(string path) => (path ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

        public void Dispose()
        {
        }
    }

    public class TaskCollection
    {
        private readonly TaskFolder folder;

        internal TaskCollection(TaskFolder folder) => this.folder = folder;

        /// <summary>The task of that name; a missing one throws ArgumentOutOfRangeException, as the package does.</summary>
        public Task this[string name] => folder.FindTask(name) ?? throw new ArgumentOutOfRangeException(nameof(name), name);
    }

    public class TaskService : IDisposable
    {
        private static readonly TaskFolder Root = new TaskFolder("\\");

        public static TaskService Instance { get; } = new TaskService();

        /// <summary>The one Task Scheduler of this machine: every TaskService (and the COM view, TaskSchedulerClass) sees it.</summary>
        public TaskFolder RootFolder => Root;

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>The folder at that path, or null when there is none.</summary>
        public TaskFolder GetFolder(string folderName) => RootFolder.Find(TaskFolder.Split(folderName));

        /// <summary>The task at that path (folders, then the task's name), or null when there is none.</summary>
        public Task GetTask(string taskPath)
        {
            string[] names = TaskFolder.Split(taskPath);
            return names.Length == 0 ? null : RootFolder.Find(names.Take(names.Length - 1))?.FindTask(names.Last());
        }

        public void Dispose()
        {
        }
    }
}
