// Stand-in for System.Management's event watching (ManagementEventWatcher, EventQuery, EventArrived) on the JSON
// repository (WmiRepository): an event is an instance of the queried event class put into the repository. A started
// watcher looks a few times a second, and takes each such instance out of the repository as it delivers it.
using System;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class EventQuery
    {
        public EventQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly ManagementScope scope;
        private readonly EventQuery query;
        private volatile bool started;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (started)
                return;
            started = true;
            new Thread(Watch) { Name = "ManagementEventWatcher", IsBackground = true }.Start();
        }

        public void Stop()
        {
            started = false;
        }

        private void Watch()
        {
            for (; started; Thread.Sleep(250))
            {
                try
                {
                    foreach (ManagementObject arrived in WmiRepository.Query(scope.Path, query.QueryString))
                    {
                        WmiRepository.Delete(arrived);
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
                catch (Exception e) when (e is ManagementException || e is IOException || e is Newtonsoft.Json.JsonException)
                {
                    // no repository or no such class yet, or the file is being written: look again
                }
            }
        }
    }
}
