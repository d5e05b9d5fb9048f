/*
 * Reports available and total memory bytes from Device.MemoryUsage as a JSON payload; the request
 * payload and progress callback are ignored.
 */
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    internal static class MemoryInfoCommand
    {
        #region Public Method
        public static Response Handle(string payload, System.Action<Response> progresscallback)
        {
            return new Response()
            {
                Payload = GetMemoryUsage().ToJson()
            };
        }
        #endregion

        #region PrivateMethod
        private static MemoryUsageInfo GetMemoryUsage()
        {
            var memoryUsage = Device.MemoryUsage;
            // Both byte counts are cast to long to fit the payload's fields.
            return new MemoryUsageInfo()
            {
                AvaliableSize = (long)memoryUsage.AvaliableSizeInBytes,
                TotalSizeInBytes = (long)memoryUsage.TotalSizeInBytes
            };
        }
        #endregion
    }
}
