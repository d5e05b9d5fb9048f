using System;
using System.Linq;
using System.Threading;
using Tvsu.Beans;
using Tvsu.Logic;
using Tvsu.Sdk;
using Tvsu.Sdk.Event;
using ExecuteType = Telrevex.Util.Enum.ExecuteType;

namespace Program.Tests.Scan
{
    /// <summary>
    /// SuSdk as the add-in calls it, in the engine's own application domain (EngineDomain: SuSdk and its environment are
    /// made once per domain); updates go in and out by their ids.
    /// </summary>
    public class ScanEngine : MarshalByRefObject
    {
        readonly ManualResetEvent searching = new ManualResetEvent(false);
        readonly ManualResetEvent released = new ManualResetEvent(false);
        Thread scan;
        string outcome;

        static string[] Ids(Update[] updates)
        {
            return updates.Select(u => u.Id).OrderBy(id => id).ToArray();
        }

        static Update[] Find(UpdateStatus status, string id)
        {
            return SuSdk.Instance.GetUpdatesByStatus(status).Where(u => u.Id == id).ToArray();
        }

        /// <summary>The call's result, or its exception as one the test's domain can read (the type's name and message).</summary>
        static T Run<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(e.GetType().Name + ": " + e.Message);
            }
        }

        public string[] GetSystemProperties()
        {
            SystemProperties properties = Run(() => SuSdk.Instance.GetSystemProperties());
            return new[] { properties.Mtm, properties.Os, properties.OsLanguage };
        }

        /// <summary>The system properties, then the applicable updates, as the add-in's search asks for them.</summary>
        public string[] Scan()
        {
            SuSdk.Instance.GetSystemProperties();
            return Run(() => Ids(SuSdk.Instance.GetApplicableUpdates(null, null, ExecuteType.Manual, false)));
        }

        public string[] ByStatus(UpdateStatus status)
        {
            return Ids(SuSdk.Instance.GetUpdatesByStatus(status));
        }

        public void Decline(string id)
        {
            SuSdk.Instance.DeclineUpdate(Find(UpdateStatus.PICK_LIST, id)[0]);
        }

        public void RestoreDeclined(string id)
        {
            SuSdk.Instance.RestoreDeclinedUpdates(Find(UpdateStatus.DECLINED, id));
        }

        /// <summary>Puts the update back into the database as one the user deferred.</summary>
        public void ReloadAsDeferred(string id)
        {
            Update[] updates = Find(UpdateStatus.PICK_LIST, id);
            updates[0].Status = UpdateStatus.DEFERRED;
            SuSdk.Instance.ReloadUpdates(updates);
        }

        public void DeleteExpiredAndNotSupported()
        {
            SuSdk.Instance.DeleteExpiredAndNotSupportedUpdates();
        }

        /// <summary>Starts a scan whose search for local packages waits at the first package folder until Release.</summary>
        public void StartScan()
        {
            SuSdk.Instance.GetSystemProperties();
            scan = new Thread(() =>
            {
                try
                {
                    outcome = string.Join(",", Ids(SuSdk.Instance.GetApplicableUpdates(folder =>
                    {
                        if (folder != null)
                        {
                            searching.Set();
                            released.WaitOne();
                        }
                    }, null, ExecuteType.Manual, false)));
                }
                catch (Exception e)
                {
                    outcome = e.GetType().Name;
                }
            });
            scan.Start();
            searching.WaitOne();
        }

        public bool IsTaskRunning()
        {
            return SuSdk.Instance.IsTaskRunning();
        }

        /// <summary>The running process's name and progress, and the task's.</summary>
        public string Progress()
        {
            TaskEvent progress = SuSdk.Instance.getCurrentTaskProgress();
            return progress.Event.ProcessName + " " + progress.Event.Progress + " " + progress.Progress;
        }

        public void Cancel()
        {
            SuSdk.Instance.CancelCurrentTask();
        }

        /// <summary>Lets the scan go on and gives its updates' ids or the name of its exception.</summary>
        public string Release()
        {
            released.Set();
            scan.Join();
            return outcome;
        }

        /// <summary>The add-in's search (ProgressThread: the system properties and the applicable updates) and its result.</summary>
        public ProgressThread.ResultStatus Search()
        {
            return new ProgressThread(null).StartSearch(ExecuteType.Manual, false).Result;
        }
    }
}
