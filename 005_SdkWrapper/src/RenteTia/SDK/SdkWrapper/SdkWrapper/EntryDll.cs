using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;

namespace SdkWrapperLibrary
{
    class IntelOverclockingInterfaceHelperAgent
    {
        /// <summary>
        /// Define monitoring interface
        /// </summary>
        public IMonitoringLibrary MonitoringLib = null;

        /// <summary>
        /// Define tuning interface
        /// </summary>
        public ITuningLibrary TuningLib = null;

        /// <summary>
        /// Define system info interface
        /// </summary>
        public IServiceInfoLibrary SystemInfoLib = null;

        /// <summary>
        /// Memory frequency
        /// </summary>
        public double memFrequency;

        /// <summary>
        /// True: support Mem OC false: not support Mem OC
        /// </summary>
        public bool bIsSupportMemOC;

        /// <summary>
        /// True: Mem OC opened false: Mem OC not opened
        /// </summary>
        public bool bIsOpenMemOC;

        /// <summary>
        /// Max Memory frequency
        /// </summary>
        public uint dwMaxMemFre;

        /// <summary>
        /// Min Memory frequency
        /// </summary>
        public uint dwMinMemFre;

        public IntelOverclockingInterfaceHelperAgent()
        {
            // The three interfaces come from each library's static Instance property rather than
            // being constructed by this agent.
            MonitoringLib = MonitoringLibrary.Instance;
            TuningLib = TuningLibrary.Instance;
            SystemInfoLib = ServiceInfoLibrary.Instance;
            // Memory OC starts as unsupported and not opened, with frequency 0; these are public
            // fields callers may overwrite.
            memFrequency = 0;
            bIsSupportMemOC = false;
            bIsOpenMemOC = false;
            // Default range keeps min below max, 2700 to 3200.
            dwMaxMemFre = 3200;
            dwMinMemFre = 2700;
        }
    }

}
