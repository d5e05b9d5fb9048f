/*
 * Stores and reads each client's last launch and last update times in machine-wide addin settings,
 * under "<clientId>_LastLaunchTime" and "<clientId>_LastUpdateTime". A write returns the setting
 * store's result, or false on an exception. A read returns DateTime.MinValue when the value is
 * missing or cannot be parsed, which callers then see as a time long past.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class TimeSettings
    {
        private const string LastLaunchTime = "LastLaunchTime";
        private const string LastUpdateTime = "LastUpdateTime";
        /// <summary>
        /// The format includes the UTC offset, so DateTime.Parse on read converts the stored time
        /// back to local time even if the machine's zone has changed.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:sszzz";

        public static bool UpdateLastLaunchTime(string clientId, DateTime launchTime)
        {
            try
            {
                // Seconds are the finest unit kept; fractions of a second are dropped.
                return AddinSetting.LocalMachine.Write($"{clientId}_{LastLaunchTime}", launchTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveLaunchTime. ErrMsg: " + e.Message);
            }

            return false;
        }

        public static bool UpdateLastUpdateTime(string clientId, DateTime updateTime)
        {
            try
            {
                return AddinSetting.LocalMachine.Write($"{clientId}_{LastUpdateTime}", updateTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveUpdateTime. ErrMsg: " + e.Message);
            }

            return false;
        }

        public static DateTime ReadLastLaunchTime(string clientId)
        {
            try
            {
                // A null read makes Parse throw, which lands in the catch and returns MinValue.
                return DateTime.Parse(AddinSetting.LocalMachine.Read($"{clientId}_{LastLaunchTime}"));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveLaunchTime. ErrMsg: " + e.Message);
            }

            return DateTime.MinValue;
        }

        public static DateTime ReadLastUpdateTime(string clientId)
        {
            try
            {
                return DateTime.Parse(AddinSetting.LocalMachine.Read($"{clientId}_{LastUpdateTime}"));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SaveUpdateTime. ErrMsg: " + e.Message);
            }

            return DateTime.MinValue;
        }
    }
}
