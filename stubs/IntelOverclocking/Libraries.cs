// Stand-in for the Intel overclocking SDK's monitoring, tuning and service-info libraries
// (Intel.Overclocking.SDK.Monitoring / .Tuning / .ServiceInfo): the process-wide library instances the SDK
// hands out. No Intel tuning service runs here and the tree calls no member of them, so they hold nothing.
namespace Intel.Overclocking.SDK.Monitoring
{
    public interface IMonitoringLibrary
    {
    }

    public sealed class MonitoringLibrary : IMonitoringLibrary
    {
        public static IMonitoringLibrary Instance { get; } = new MonitoringLibrary();

        private MonitoringLibrary()
        {
        }
    }
}

namespace Intel.Overclocking.SDK.Tuning
{
    public interface ITuningLibrary
    {
    }

    public sealed class TuningLibrary : ITuningLibrary
    {
        public static ITuningLibrary Instance { get; } = new TuningLibrary();

        private TuningLibrary()
        {
        }
    }
}

namespace Intel.Overclocking.SDK.ServiceInfo
{
    public interface IServiceInfoLibrary
    {
    }

    public sealed class ServiceInfoLibrary : IServiceInfoLibrary
    {
        public static IServiceInfoLibrary Instance { get; } = new ServiceInfoLibrary();

        private ServiceInfoLibrary()
        {
        }
    }
}
