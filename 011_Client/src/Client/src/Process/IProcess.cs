using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// One step of a task: the task hands it the session, runs PreProcess, Start and PostProcess in turn,
    /// and reads its progress while it runs.
    /// </summary>
    public interface IProcess
    {
        IEvent progress { get; }

        string processName { get; }

        string GroupProcessName { get; }

        Session session { get; set; }

        void Cancel();

        bool Pause(bool bPause);

        void PreProcess();

        void Start();

        void PostProcess();
    }
}
