// Stand-in for System.Management's event watching (ManagementEventWatcher, EventQuery, EventArrived):
// the JSON repository (WmiRepository) has no event providers, so no event arrives.
using System;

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
        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
