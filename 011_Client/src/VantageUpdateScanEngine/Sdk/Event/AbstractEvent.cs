namespace Tvsu.Sdk.Event
{

	/// <summary>
	/// Base abstract class for ProcessEvent.
	/// </summary>
	/// <remarks>
	/// "You should not extend this class. We may add methods to it in the future, so to
	/// ensure this won't break the client code, this class should not be extended."
	/// </remarks>
	public abstract class AbstractEvent : IEvent
    {
        /// <summary>
        /// No validation here: Progress accepts any int, and both name fields stay null until a
        /// publisher sets them, so readers must allow null names.
        /// </summary>
        private int progress;
        private string processName;
        private string groupProcessName;

        public int Progress
        {
            get { return progress; }
            set { progress = value; }
        }

        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        public string GroupProcessName
        {
            get { return groupProcessName; }
            set { groupProcessName = value; }
        }

	}
}
