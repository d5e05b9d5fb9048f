using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using System;
using System.Collections.Generic;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public interface IADPolicyAgentWrapper
    {
        bool DownloadBeforeConfirm { get; }

        string CompanyName { get; }

        int IsAutoUpdateScheduleDayOfWeek { get; }

        bool MonthlyUpdateEnabled { get; }

        MonthsOfYear? AutoUpdateScheduleMonthsOfYear { get; }

        IEnumerable<int> AutoUpdateScheduleDaysOfMonths { get; }

        WeeksOfMonth? AutoUpdateScheduleWeeksOfMonth { get; }

        DaysOfWeek? AutoUpdateScheduleDaysOfWeek { get; }

        DateTime AutoUpdateTriggerTime { get; }

        bool? IsAutoUpdateEnabled { get; }

        bool? IsTurnOffDockAutoUpdate { get; }
    }
}
