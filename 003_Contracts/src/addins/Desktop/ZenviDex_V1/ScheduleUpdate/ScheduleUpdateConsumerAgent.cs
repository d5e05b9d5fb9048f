/*
 * Agent variant with no group-policy input: it asks for the task to be rebuilt only when the
 * scheduled event is not registered, never reports a policy change, and turns off the day-of-week,
 * older-policy and monthly paths.
 */
using Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

namespace Evritra.Vantage.SystemUpdateAddin.ScheduleUpdate
{
    public class ScheduleUpdateConsumerAgent : ScheduleUpdateBaseAgent
    {
        public ScheduleUpdateConsumerAgent(
            ITool_ScheduleWrapper tool_Schedule,
            IFileWrapper file,
            IScheduleUpdateXMLReader scheduleUpdateXMLReader,
            IConfigScheduleTaskSubscription configScheduleTaskSubscription,
            IScheduleUpdateActiveHours scheduleUpdateActiveHours,
            Tvsu.Util.Log.ITvsuLogger logger)
            : base(tool_Schedule, file, scheduleUpdateXMLReader, configScheduleTaskSubscription, scheduleUpdateActiveHours, logger)
        {
        }

        /// <summary>
        /// No policy values are tracked here, so groupPolicyUpdated is always false and
        /// registration state alone decides.
        /// </summary>
        protected override bool NeedRecreate(out bool groupPolicyUpdated)
        {
            groupPolicyUpdated = false;

            if (!ScheduleEventRegisted())
            {
                return true;
            }

            return false;
        }

        protected override AutoUpdateScheduleDayOfWeekWrapper AutoUpdateScheduleDayOfWeekTask()
        {
            return new AutoUpdateScheduleDayOfWeekWrapper() { IsAutoUpdateScheduleDayOfWeek = false };
        }

        protected override bool UpdateTaskScheduleForOldPolicy()
        {
            return false;
        }

        protected override bool IsExistsMonthOrDayPolicy()
        {
            return false;
        }
    }
}
