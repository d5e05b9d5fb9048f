/*
 * Holds one shared running-shell record in memory and serves it through a getter handler and a
 * setter handler. The setter parses the JSON payload and swaps in the whole object under a lock.
 * The getter serializes the current reference without locking and relies on the volatile field.
 * Both handlers answer ErrorCode 0 on success, and 498 with the exception message on failure.
 */
using System;
using Evritra.Vantage.CoreAddin.PayloadTypes.CommonShell;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.CommonShell
{
    internal static class RunningShellInfoCommand
    {
        /// <summary>
        /// Starts as an empty record, so a get before any set returns that record's JSON.
        /// </summary>
        private static volatile RunningShellInfo runningShellInfo = new RunningShellInfo();
        private static object objLock = new object();
	    
        public static Response GetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                response.Payload = runningShellInfo.ToJson();
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "GetRunningShellInfoHandle exception:" + e.Message;
            }
            return response;
        }

        public static Response SetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                // Parsing happens before the lock, so a malformed payload leaves the stored record
                // unchanged.
                var setInfo = Serialization<RunningShellInfo>.FromJson(payload);
                lock (objLock)
                {
                    runningShellInfo = setInfo;
                }

                response.Payload = "true";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "SetRunningShellInfoHandle exception:" + e.Message;
            }
            return response;
        }
    }
}
