/*
 * Streams CPU frequency, CPU load, GPU utilization, memory and per-adapter network speed to the
 * caller until an exception ends the loop. Each pass sleeps first, for the requested interval on
 * AC power or ten seconds otherwise. It then samples every monitor and reports the metrics as an
 * Echo response. The monitors and the PDH counter are disposed on exit, and an empty Response is
 * returned.
 */
using Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor;
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using System;
using System.Linq;
using System.Windows.Forms;
using Vanara.PInvoke;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    internal static class PerformanceInfoCommand
    {
        #region Private Const
        private const int TenSec = 10 * 1000;
        #endregion

        #region Public Method
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            var request = (SystemPerformanceMonitorRequest.FromJson(payload));

            // A missing request or an interval of 1000 ms or less falls back to 1000 ms, so 500
            // becomes 1000 and 2500 stays 2500.
            var interval = request?.IntervalMs > 1000 ? request.IntervalMs : 1000;

            var memoryUsage = Device.MemoryUsage;

            // Total memory is read once before the loop, while AvaliableSizeInBytes is read again
            // on every pass.
            var memTotalSize = memoryUsage.TotalSizeInBytes;

            // One Response instance is reused, and its Payload is overwritten before each report.
            Response response = new Response
            {
                Type = ResponseType.Echo
            };

            var cpufreqMonitor = new CpuFrequencyMonitor();
            using (var gpuMonitor = new GpuMonitor())
            using (var networkMonitor = new NetworkMonitor())
            using (var counter = new PdhPerformanceCounter(@"\Processor Information(_Total)\% Processor Utility"))
            {
                try
                {
                    while (true)
                    {
                        // If GetSystemPowerStatus fails, the ten-second delay is used, the same as
                        // on battery.
                        System.Threading.Thread.Sleep((Kernel32.GetSystemPowerStatus(out var status) && status.ACLineStatus == Kernel32.AC_STATUS.AC_ONLINE) ? interval : TenSec);
                        var cpuGhz = cpufreqMonitor.Update();

                        var cpuLoad = counter.NextValue();

                        var gpu = gpuMonitor.Update(null);

                        foreach (var network in networkMonitor.ConnectedNetworks)
                        {
                            network.Update();
                        }

                        var sysMetrics = new SystemPerformanceMetrics
                        {
                            CpuGhz = cpuGhz,

                            CpuLoad = cpuLoad > 100 ? 100 : cpuLoad,

                            MemoryUsage = new MemoryUsageInfo()
                            {
                                AvaliableSize = (long)memoryUsage.AvaliableSizeInBytes,
                                TotalSizeInBytes = (long)memTotalSize
                            },

                            GpuUtilization = gpu,

                            NetworkSpeed = networkMonitor.ConnectedNetworks.Select(it => new NetworkAdapterInfo
                            {
                                Name = it.Name,
                                DownloadSpeed = it.ReceiveSpeed/1024,
                                UploadSpeed = it.SendSpeed/1024,
                            }).ToList()
                        };
                        response.Payload = sysMetrics.ToString();
                        // The callback is invoked without a null check, so a null callback throws
                        // here and the catch ends the stream.
                        reportProgress.Invoke(response);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }
                return new Response();
            }
        }
        #endregion
    }
}
