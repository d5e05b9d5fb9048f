/*
 * Decides whether the machine is still in a quiet period after out-of-box setup by keeping a tick
 * count in the registry. A background thread sleeps one interval at a time and adds a tick only
 * once OOBEComplete reports that setup is done. The static constructor starts that thread, and
 * StartCounting starts a new one when none is alive. Counting stops when the count reaches
 * QuietPeriodMinutes divided by the interval. IsQuietPeriod answers true only on an OS version at
 * or above a configured minimum while the count is below that limit. The count, interval and quiet
 * period are stored as strings in the registry, so the count survives process restarts.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Microsoft.Win32;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.OOBEContract
{
    public static class OOBETimeCountAgent
    {
        /// <summary>
        /// Milliseconds per minute; multiplied by the interval to get the sleep length of each
        /// counting step.
        /// </summary>
        private const int OneMinutes = 60 * 1000;

        private const string QuietPeriodMinutesKey = "QuietPeriodMinutes";
        private const string OobeTimeCountIntervalMinutesKey = "OobeTimeCountIntervalMinutes";

        /// <summary>
        /// Both values are read once from cloud settings in the static constructor and stay fixed
        /// for the process. The tick limit is QuietPeriodMinutes / OobeTimeCountIntervalMinutes
        /// with integer division, so 60 and 1 give 60 ticks, and 60 and 7 give 8.
        /// </summary>
        private static readonly int QuietPeriodMinutes;
        private static readonly int OobeTimeCountIntervalMinutes;

        private static readonly object CountingLocker = new object();
        private static Thread _countingThread;

        private const string OobeTimeCountKey = "OobeTimeCount";
        private const string OobeTimeCountIntervalKey = "OobeTimeCountInterval";
        private const string OobeTimeCountRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\OOBE";
        private const string NewWindowsMinVersionKey = "NewWindowsMinVersion";

        static OOBETimeCountAgent()
        {
            QuietPeriodMinutes = GetQuietPeriodMinutes();
            OobeTimeCountIntervalMinutes = GetOobeTimeCountIntervalMinutes();

            // The static constructor runs on first use of the class, so the first IsQuietPeriod
            // call already finds a counter thread; as a background thread it does not keep the
            // process alive.
            var thread = new Thread(CountOObeTimeThread) { Name = "OOBETimeCounter", IsBackground = true };
            thread.Start();
            _countingThread = thread;
        }

        /// <summary>
        /// Counts the OOBE time again (a new counter thread) unless a counter thread still runs; one ends once the
        /// count reaches the quiet period.
        /// </summary>
        public static void StartCounting()
        {
            lock (CountingLocker)
            {
                // An alive thread means counting is in progress. A thread that ended at the limit
                // is replaced, but the new one leaves its loop at once if the stored count is
                // still at the limit.
                if (_countingThread != null && _countingThread.IsAlive)
                {
                    return;
                }

                _countingThread = new Thread(CountOObeTimeThread) { Name = "OOBETimeCounter", IsBackground = true };
                _countingThread.Start();
            }
        }

        /// <summary>
        /// Win32 call that returns false on failure and otherwise sets isOobeComplete to whether
        /// out-of-box setup has finished; IsOobeComplete needs both to be true.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool OOBEComplete(out bool isOobeComplete);

        /// <summary>
        /// Returns true only when the OS version is new enough and the stored count is below the
        /// limit, and then makes sure counting continues. Once the limit is reached, it rewrites
        /// the count to exactly the limit and returns false.
        /// </summary>
        public static bool IsQuietPeriod()
        {
            if (!IsNewWindows())
            {
                Logger.Error($"IsQuietPeriod: False since it is not win11 system.");
                return false;
            }

            if (GetOobeTimeCount() >= QuietPeriodMinutes / OobeTimeCountIntervalMinutes)
            {
                Logger.Error($"IsQuietPeriod: False since system startup more than 1 hour");
                CompleteCountingOobeTime();
                return false;
            }

            StartCounting();

            return true;
        }

        private static void CountOObeTimeThread()
        {
            Logger.Info("Enter StartCounting");
            WriteOobeTimeCountIntervalToReg();
            WriteQuietPeriodMinutesToReg();

            // The stored count is re-read on each pass, so a count written by
            // CompleteCountingOobeTime ends the loop at the next check.
            while (GetOobeTimeCount() < QuietPeriodMinutes / OobeTimeCountIntervalMinutes)
            {
                try
                {
                    // Sleeping comes first, so a tick is added only after a full interval; with
                    // the 1-minute default the 60th tick lands about an hour after setup
                    // completed.
                    Thread.Sleep(OobeTimeCountIntervalMinutes * OneMinutes);

                    // Intervals before setup completes add no tick, so the quiet period is
                    // measured from setup completion rather than from thread start.
                    if (!IsOobeComplete())
                    {
                        Logger.Info("Skip CountOobeTime since OOBE is not complete.");
                        continue;
                    }

                    IncreaseOobeTimeCount();
                }
                catch (Exception e)
                {
                    Logger.Warn(e.Message);
                }
            }

            Logger.Info("Stop count oobe time since is already outside quiet period.");
        }

        private static bool IsNewWindows()
        {
            try
            {
                // Versions compare field by field, so 10.0.22000 is at or above the fallback
                // 10.0.21000.0000. A missing or unparsable OS version ends in the catch and gives
                // false.
                var osVer = Version.Parse(Device.Os.OsFullVersion);
                var nextWinVer = GetNewWindowsMinVersion();
                Logger.Info($"IsNewWindows: osVer:{osVer}, nextWinVer: {nextWinVer}");
                return osVer >= nextWinVer;
            }
            catch (Exception e)
            {
                Logger.Error("Exception while IsNewWindows. ErrMsg: " + e.Message);
            }

            return false;
        }

        private static bool IsOobeComplete()
        {
            var ret = OOBEComplete(out var complete);
            return ret && complete;
        }

        private static void IncreaseOobeTimeCount()
        {
            try
            {
                // Read and write are separate steps; a failed read yields 0, so the stored count
                // restarts at 1.
                var oobeTimeCount = GetOobeTimeCount();

                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountKey, $"{oobeTimeCount + 1}", false, RegistryValueType.REG_SZ);
                Logger.Info($"Increase oobe time count to: {oobeTimeCount + 1}. Succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while IncreaseOobeTimeCount. ErrMsg: " + e.Message);
            }
        }

        private static void WriteOobeTimeCountIntervalToReg()
        {
            try
            {
                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountIntervalKey, $"{OobeTimeCountIntervalMinutes}", false, RegistryValueType.REG_SZ);
                Logger.Info($"WriteOobeTimeCountIntervalToReg succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while WriteOobeTimeCountIntervalToReg. ErrMsg: " + e.Message);
            }
        }

        private static int GetQuietPeriodMinutes()
        {
            try
            {
                // A missing or non-numeric setting falls back to 60 minutes.
                return int.Parse(AddinEnvironment.CloudSettings[QuietPeriodMinutesKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetQuietPeriodMinutes. ErrMsg: " + e.Message);
                return 60;
            }
        }

        private static int GetOobeTimeCountIntervalMinutes()
        {
            try
            {
                // A missing or non-numeric setting falls back to 1 minute.
                return int.Parse(AddinEnvironment.CloudSettings[OobeTimeCountIntervalMinutesKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetOobeTimeCountIntervalMinutes. ErrMsg: " + e.Message);
                return 1;
            }
        }

        private static void WriteQuietPeriodMinutesToReg()
        {
            try
            {
                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, QuietPeriodMinutesKey, $"{QuietPeriodMinutes}", false, RegistryValueType.REG_SZ);
                Logger.Info($"WriteOobeTimeCountIntervalToReg succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while WriteQuietPeriodMinutesToReg. ErrMsg: " + e.Message);
            }
        }

        private static int GetOobeTimeCount()
        {
            try
            {
                // The count is stored as a REG_SZ string; a missing or non-numeric value counts as
                // 0.
                var oobeTimeCount = new RegistryHelper().QueryValue(OobeTimeCountRegKey, OobeTimeCountKey, true);

                return int.Parse(oobeTimeCount);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetOobeTimeCount. ErrMsg: " + e.Message);
                return 0;
            }
        }

        private static Version GetNewWindowsMinVersion()
        {
            try
            {
                return Version.Parse(AddinEnvironment.CloudSettings[NewWindowsMinVersionKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetNewWindowsMinVersion. ErrMsg: " + e.Message);
            }

            // Fallback when the cloud setting is missing or cannot be parsed as a version.
            return new Version("10.0.21000.0000");
        }

        private static void CompleteCountingOobeTime()
        {
            try
            {
                WriteOobeTimeCountIntervalToReg();
                WriteQuietPeriodMinutesToReg();
                // Pinning the count to the limit keeps later IsQuietPeriod calls, and any counter
                // loop, on the path that treats the quiet period as over.
                new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountKey, $"{QuietPeriodMinutes / OobeTimeCountIntervalMinutes}", false, RegistryValueType.REG_SZ);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while CompleteCountingOobeTime. ErrMsg: " + e.Message);
            }
        }
    }
}
