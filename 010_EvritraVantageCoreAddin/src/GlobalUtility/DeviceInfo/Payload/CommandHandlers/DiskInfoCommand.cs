/*
 * Answers a disk information request by asking DiskInfoHelper for the physical disks and
 * serializing them into the response payload. An exception from the helper is logged and becomes a
 * null result, and both a null result and an empty disk list produce error code 911 instead of a
 * payload.
 */
using Evritra.Vantage.CoreAddin.PayloadTypes.DeviceInfo;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers
{
    internal static class DiskInfoCommand
    {
        #region Public Methods
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            var diskinfo = GetDiskInfo();
            // The null-conditional check covers two cases: GetDiskInfo returning null after a
            // logged exception, and a successful call that found no disks.
            if (diskinfo?.Disks == null || diskinfo.Disks.Count < 1)
            {
                return new Response()
                {
                    ErrorCode = 911,
                    ErrorDesc = "Not Able to get Disk Information even after a retry."
                };
            }
            else
            return new Response
            {
                Payload = diskinfo.ToJson()
            };
        }

        private static DiskInfo GetDiskInfo()
        {            
            try
            {
                List<PhysicalDisk> physicalDesks = DiskInfoHelper.GetPhysicalDisksInfo();
                return new DiskInfo() { Disks = physicalDesks };
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Warn("Failed to get disk info, exception: "+ex.Message);
            }
            return null;
        }
        #endregion
    }
}
