/*
 * Uses named operating-system mutexes to tell whether one with the same name already exists. The
 * handles are kept in static fields so they stay referenced after each call returns. One set of
 * methods handles the main mutex, and another handles a separate tray mutex.
 */
using System;
using System.Threading;

namespace Telrevex
{
    public class Singleton
    {
        private static Mutex m;
        private static Mutex m_tray;

        public static bool AmIFirst(string processName)
        {
            bool isNew;
            // The mutex is created without taking ownership. isNew is false when a mutex with this
            // name already exists, and that is what makes the call return false.
            m = new Mutex(false, processName, out isNew);
            
            if (!isNew)
            {
                return false;
            }
            return true;
        }

        public static void Dispose()
        {
            try
            {
                GC.KeepAlive(m);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits to own the mutex, releases it at once, then drops the reference, so a second call
        /// does nothing.
        /// </summary>
        public static void ReleaseMutex()
        {
            if (m != null)
            {
                m.WaitOne();
                m.ReleaseMutex();

                m = null;
            }
        }

        /// <summary>
        /// Any exception during creation is swallowed, which leaves m_tray as it was.
        /// </summary>
        public static void CreateMutexForTray(string processName)
        {
            try
            {
                m_tray = new Mutex(false, processName);
            }
            catch (Exception)
            {
            }
        }

        public static void ReleaseMutexForTray()
        {
            try
            {
                if (m_tray != null)
                {
                    m_tray.WaitOne();
                    m_tray.ReleaseMutex();

                    m_tray = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the check with a fixed name and discards the result.
        /// </summary>
        public static void Main()
        {
            AmIFirst("Tvsu");
        }
    }
}
