/*
 * Answers the quiet-period contract by asking OOBETimeCountAgent.IsQuietPeriod and returning the
 * result as a JSON QuietPeriodResponse; the request payload is not read.
 */
using System;
using Evritra.Vantage.CoreAddin.PayloadTypes.OOBE;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.OOBEContract
{
    public class QuietPeriodCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            try
            {
                return new Response { Payload = CalculateQuietPeriod().ToJson() };
            }
            catch (Exception e)
            {
                // Failures become an error response carrying the exception's HResult and message,
                // with no payload.
                Logger.Warn(e.Message);
                return new Response { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }

        public static QuietPeriodResponse CalculateQuietPeriod()
        {
            return new QuietPeriodResponse { IsQuietPeriod = OOBETimeCountAgent.IsQuietPeriod() };
        }
    }
}
