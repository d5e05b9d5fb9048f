using System;
using Tvsu.Sdk.Event;
using Tvsu.Util.Log;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Task.Start assigns session before calling PreProcess, Start and PostProcess, always in that
    /// order, so a subclass can read session in any of the three.
    /// </summary>
    public abstract class AbstractProcess : IProcess
    {
        public AbstractProcess()
        {
        }

        /// <summary>
        /// TvsuLogger property.
        /// </summary>
        public TvsuLogger Logger
        {
            get
            {
                return tvsuLogger;
            }
            set
            {
                tvsuLogger = value;
            }
        }

        /// <summary>
        /// Current session in use.
        /// </summary>
        public Session session
        {
            get
            {
                return processSession;
            }
            set
            {
                processSession = value;
            }
        }

        /// <summary>
        /// It must be used just inside the download process.
        /// </summary>
        public virtual bool Pause(bool bPause)
        {
            // The default reports that pausing is not supported. Task.Pause passes this false
            // straight back to its caller.
            return false;
        }

        public abstract IEvent progress { get; }

        /// <summary>
        /// Name of the current group process
        /// </summary>
        public abstract string GroupProcessName { get; }

        public abstract string processName { get; }

        /// <summary>
        /// The routine to be executed in case of cancel a task.
        /// </summary>
        public abstract void Cancel();

        public abstract void PreProcess();

        public abstract void PostProcess();

        /// <summary>
        /// Hook to start the process.
        /// Lazy initialization
        /// </summary>
        public abstract void Start();

        private Session processSession;

        private Tvsu.Util.Log.TvsuLogger tvsuLogger;
    }
}
