/*
 * Listens for Windows suspend and resume notifications by running a hidden NativeWindow with its
 * own message loop on a background thread. StartMessagePump stores the two callbacks, starts the
 * thread, and blocks until RunMessagePump has created the window and attached them. Suspend
 * handlers can be added or removed only after that point. MessageHandlerWnd raises its events from
 * WndProc when WM_POWERBROADCAST arrives, so handlers run on the pump thread, and a lazily created
 * shared instance is exposed through Instance.
 */
using System.Windows.Forms;
using System.Threading;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public class MessagePumpManager
    {
        private OnSystemSuspendDelegate _systemSuspendDelegate;
        private OnSystemResumeDelegate _systemResumeDelegate;

        private MessageHandlerWnd _messageHandlerWindow;
        private bool _messagePumpIsStarted;
        /// <summary>
        /// Set by the pump thread once the window exists or its creation has failed, which releases
        /// StartMessagePump.
        /// </summary>
        private readonly ManualResetEvent _windowCreated = new ManualResetEvent(false);

        /// <summary>
        /// Volatile, paired with the double-checked lock in Instance, so the shared object is
        /// created once; the public constructor still allows separate instances.
        /// </summary>
        private static volatile MessagePumpManager instance = null;
        private static readonly object lockHelper = new object();

        public MessagePumpManager()
        {
        }

        /// <summary>
        /// The finalizer calls StopMessagePump, whose exceptions are swallowed.
        /// </summary>
        ~MessagePumpManager()
        {
            StopMessagePump();
        }

        public static MessagePumpManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockHelper)
                    {
                        if (instance == null)
                        {
                            instance = new MessagePumpManager();
                        }
                    }
                }

                return instance;
            }
        }

        public void StartMessagePump(OnSystemSuspendDelegate suspendEventHandler, OnSystemResumeDelegate resumeEventHandler)
        {
            // A second call is ignored and keeps the first pair of callbacks.
            if (_messagePumpIsStarted == false)
            {
                _systemSuspendDelegate = suspendEventHandler;
                _systemResumeDelegate = resumeEventHandler;
                // IsBackground lets the process exit while the loop is still running.
                var msgThread = new Thread(RunMessagePump) { Name = "ManualMessagePump", IsBackground = true };
                msgThread.Start();
                // Blocks with no timeout until the pump thread sets _windowCreated.
                _windowCreated.WaitOne();
                _messagePumpIsStarted = true;
            }
        }

        public void StopMessagePump()
        {
            try
            {
                // Application.ExitThread ends the message loop of the calling thread; any
                // exception is discarded.
                Application.ExitThread();
            }
            catch (System.Exception) { }
        }

        public void AddSuspendHandler(OnSystemSuspendDelegate suspendEventHandler)
        {
            // Until StartMessagePump has completed, this method and RemoveSuspendHandler do
            // nothing.
            if (_messagePumpIsStarted == true)
            {
                _messageHandlerWindow.OnSystemSuspend += suspendEventHandler;
            }
        }

        public void RemoveSuspendHandler(OnSystemSuspendDelegate suspendEventHandler)
        {
            if (_messagePumpIsStarted == true)
            {
                _messageHandlerWindow.OnSystemSuspend -= suspendEventHandler;
            }
        }

        private void RunMessagePump()
        {
            try
            {
                // The window is created on this thread so its messages are delivered to the
                // Application.Run loop below.
                _messageHandlerWindow = new MessageHandlerWnd();

                _messageHandlerWindow.OnSystemSuspend += _systemSuspendDelegate;
                _messageHandlerWindow.OnSystemResume += _systemResumeDelegate;
                _windowCreated.Set();

                Application.Run();
            }
            catch (System.Exception)
            {
                // The event is set on failure as well, so StartMessagePump does not wait forever.
                _windowCreated.Set();
            }
        }

        internal class MessageHandlerWnd : NativeWindow
        {
            private const int WM_POWERBROADCAST = 0x0218;
            private const int PBT_APMSUSPEND = 4;
            private const int PBT_APMRESUMESUSPEND = 7;

            public event OnSystemSuspendDelegate OnSystemSuspend;
            public event OnSystemResumeDelegate OnSystemResume;

            public MessageHandlerWnd()
            {
                // Creates a top-level window handle that is never shown; top-level windows receive
                // WM_POWERBROADCAST.
                CreateHandle(new CreateParams { Caption = string.Empty });
            }

            ~MessageHandlerWnd()
            {
                try
                {
                    DestroyHandle();
                }
                catch (System.Exception)
                { }
            }

            protected override void WndProc(ref Message msg)
            {
                if (msg.Msg == WM_POWERBROADCAST)
                {
                    // WParam carries the event code: 4 means the system is suspending and 7 that
                    // it resumed from suspend; other codes are ignored.
                    switch ((int)msg.WParam)
                    {
                        case PBT_APMSUSPEND:
                            OnSystemSuspend?.Invoke();
                            break;
                        case PBT_APMRESUMESUSPEND:
                            OnSystemResume?.Invoke();
                            break;
                    }
                }

                // Default processing runs for every message, including the power broadcasts
                // handled above.
                base.WndProc(ref msg);
            }
        }
    }
}
