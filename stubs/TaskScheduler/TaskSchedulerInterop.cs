// Stand-in for the Task Scheduler COM interop (namespace TaskScheduler, the type library of taskschd.dll). It is a
// second view of the folders and tasks that the Microsoft.Win32.TaskScheduler stand-in keeps, so both agree.
using System.IO;
using Microsoft.Win32.TaskScheduler;

namespace TaskScheduler
{
    public enum _TASK_ENUM_FLAGS
    {
        /// <summary>Lists hidden tasks too (no task is hidden here).</summary>
        TASK_ENUM_HIDDEN = 1
    }

    public interface IRegisteredTask
    {
        string Name { get; }
        System.DateTime LastRunTime { get; }
        System.DateTime NextRunTime { get; }
    }

    /// <summary>The tasks of a folder; the index runs from 1 to Count, as in COM.</summary>
    public interface IRegisteredTaskCollection
    {
        int Count { get; }
        IRegisteredTask this[int index] { get; }
    }

    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);
    }

    public class TaskSchedulerClass
    {
        /// <summary>Connects to the Task Scheduler of this machine, the one the stand-in keeps (no server, user or password here).</summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
        }

        /// <summary>The folder at that path; a missing folder throws FileNotFoundException, as the service answers.</summary>
        public ITaskFolder GetFolder(string path)
        {
            TaskFolder folder = TaskService.Instance.GetFolder(path);
            if (folder == null)
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new RegisteredTaskFolder(folder);
        }
    }

    internal class RegisteredTaskFolder : ITaskFolder
    {
        private readonly TaskFolder folder;

        internal RegisteredTaskFolder(TaskFolder folder) => this.folder = folder;

        public IRegisteredTaskCollection GetTasks(int flags) => new RegisteredTaskCollection(folder.AllTasks());
    }

    internal class RegisteredTaskCollection : IRegisteredTaskCollection
    {
        private readonly Task[] tasks;

        internal RegisteredTaskCollection(Task[] tasks) => this.tasks = tasks;

        public int Count => tasks.Length;

        public IRegisteredTask this[int index] => new RegisteredTask(tasks[index - 1]);
    }

    internal class RegisteredTask : IRegisteredTask
    {
        private readonly Task task;

        internal RegisteredTask(Task task) => this.task = task;

        public string Name => task.Name;

        public System.DateTime LastRunTime => task.LastRunTime;

        public System.DateTime NextRunTime => task.NextRunTime;
    }
}
