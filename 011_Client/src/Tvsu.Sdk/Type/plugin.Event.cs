namespace Tvsu.Sdk.Event
{
    /// <summary>
    /// Every member has a setter, so any holder of an IEvent can change the progress or names.
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// progress value
        /// </summary>
        int Progress { get; set; }

        /// <summary>
        /// action process name
        /// </summary>
        string ProcessName { get; set; }

        /// <summary>
        /// group process name
        /// </summary>
        string GroupProcessName { get; set; }
    }
}
