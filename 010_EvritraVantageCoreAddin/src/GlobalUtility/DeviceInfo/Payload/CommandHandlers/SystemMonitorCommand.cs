/*
 * Streams CPU, GPU, memory and network details to the caller as repeated Echo responses until an
 * exception breaks the loop. Before looping, it picks one GPU by priority and waits one second.
 * Each pass then samples all monitors, reports, and sleeps for the interval. Unlike
 * PerformanceInfoCommand, the interval does not depend on the power source, a null callback is
 * allowed, and each network entry carries Wi-Fi and connectivity details with unscaled speeds. The
 * monitors and counter are disposed on exit, and an empty Response is returned.
 */
using System;
using System.Linq;
using System.Threading;
using Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.Monitor;
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    internal static class SystemMonitorCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            // An empty payload keeps the 1000 ms default, and a requested interval is used only
            // when it is above 1000, so 3000 is kept and 800 is ignored.
            var interval = 1000;
            if (!string.IsNullOrEmpty(payload))
            {
                var request = (SystemPerformanceMonitorRequest.FromJson(payload));
                if (request?.IntervalMs > 1000)
                {
                    interval = request.IntervalMs;
                }
            }

            IMemoryUsage memoryUsage = Device.MemoryUsage;

            var memTotalSize = (ulong)memoryUsage.TotalSizeInBytes;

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
                    // The GPU is chosen once and passed to every update, so the reported GPU name
                    // stays the same for the whole stream.
                    var gpuInfo = gpuMonitor.PickByPriority();
                    // The one-second wait comes before the first sample, so the first report
                    // arrives about a second after the monitors are created.
                    Thread.Sleep(1000);
                    while (true)
                    {
                        var cpuGhz = cpufreqMonitor.Update();

                        var cpuLoad = counter.NextValue();

                        var gpuLoad = gpuMonitor.Update(gpuInfo);

                        foreach (var network in networkMonitor.ConnectedNetworks)
                        {
                            network.Update();
                        }

                        var sysMetrics = new SystemMetrics
                        {
                            CpuGhz = cpuGhz,

                            CpuLoad = cpuLoad > 100 ? 100 : cpuLoad,

                            Gpu = new Gpu
                            {
                                Name = gpuInfo.Name,
                                Utilization = gpuLoad
                            },

                            MemoryUsage = new MemoryUsageInfo()
                            {
                                AvaliableSize = (long)memoryUsage.AvaliableSizeInBytes,
                                TotalSizeInBytes = (long)memTotalSize
                            },

                            Networks = networkMonitor.ConnectedNetworks.Select(it => new NetworkInfo
                            {
                                Name = it.Name,
                                IsWlan = it.IsWlan,
                                AuthenticationType = it.AuthenticationType,
                                EncryptionType = it.EncryptionType,
                                ConnectivityLevel = it.ConnectivityLevel,
                                SignalBars = it.SignalBars,
                                Category = it.Category,
                                Speed = it.Speed,
                                DownloadSpeed = it.ReceiveSpeed,
                                UploadSpeed = it.SendSpeed,
                            }).ToList()
                        };

                        response.Payload = sysMetrics.ToString();
                        reportProgress?.Invoke(response);

                        // The sleep comes after the report, so reports are spaced by the interval
                        // plus the sampling time.
                        Thread.Sleep(interval);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn(ex.Message);
                }

                return new Response();
            }
        }
    }
   
}
