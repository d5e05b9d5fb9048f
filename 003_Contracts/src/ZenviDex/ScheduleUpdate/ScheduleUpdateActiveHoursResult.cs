namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    /// <summary>
    /// Output of GetChangeSchedulerTime. An hour of -1 means no window was computed.
    /// </summary>
    public struct ScheduleUpdateActiveHoursResult
    {
        /// <summary>
        /// base value, default is false
        /// </summary>
        /// <param name="needChangeSchedulerTime"></param>
        /// <param name="modifiedHourStart"></param>
        /// <param name="modifiedHourEnd"></param>
        /// <param name="addDay"></param>
        public ScheduleUpdateActiveHoursResult(bool needChangeSchedulerTime,
                                                int modifiedHourStart,
                                                int modifiedHourEnd,
                                                bool addDay)
        {
            // A struct constructor must assign every auto-property before it returns, so all four
            // are set.
            NeedChangeSchedulerTime = needChangeSchedulerTime;
            ModifiedHourStart = modifiedHourStart;
            ModifiedHourEnd = modifiedHourEnd;
            AddDay = addDay;
        }
        /// <summary>
        /// return (needChangeSchedulerTime,-1,-1,false)
        /// </summary>
        /// <param name="needChangeSchedulerTime"></param>
        public ScheduleUpdateActiveHoursResult(bool needChangeSchedulerTime = false)
        {
            // For a struct, new ScheduleUpdateActiveHoursResult() with no arguments does not call
            // this constructor. It zero-initialises instead, so both hours are 0, not -1.
            NeedChangeSchedulerTime = needChangeSchedulerTime;
            ModifiedHourStart = -1;
            ModifiedHourEnd = -1;
            AddDay = false;
        }

        /// <summary>
        /// need change the schedule time or not
        /// </summary>
        public bool NeedChangeSchedulerTime { get; set; }

        /// <summary>
        /// the hour value from scheduler which need to modify
        /// </summary>
        public int ModifiedHourStart { get; }

        /// <summary>
        /// the hour value from scheduler which need to modify
        /// </summary>
        public int ModifiedHourEnd { get; }

        /// <summary>
        /// Should we add one day on the modified date when setting the schedule taks time
        /// </summary>
        public bool AddDay { get; }
    }

    /// <summary>
    /// GetWindowsActiveHourSetting
    /// </summary>
    public class GetWindowsActiveHourSettingResult
    {
        /// <summary>
        /// Should be number between 0-24
        /// </summary>
        public int ActiveHourStart { get; internal set; }
        /// <summary>
        /// Should be number between 0-24
        /// </summary>
        public int ActiveHourEnd { get; internal set; }
        /// <summary>
        /// result of the getting;
        /// </summary>
        public bool Success { get; internal set; }
    }

}
