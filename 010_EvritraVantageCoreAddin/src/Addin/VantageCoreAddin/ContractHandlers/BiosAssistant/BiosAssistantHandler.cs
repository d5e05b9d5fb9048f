/*
 * Exposes the BIOS capability query as a contract handler. It calls
 * BiosAssistantProcessor.GetCapability and replaces a null result with a default BiosCapabilities.
 * The JSON is returned immediately with error code 0, even when the query failed.
 */
using System;
using Evritra.Vantage.CoreAddin.PayloadTypes.BIOS;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BiosAssistant
{
    internal class BiosAssistantHandler
    {
        public static Response GetBiosCapability(string payload, Action<Response> progressCallback)
        {
            var cap = BiosAssistantProcessor.GetCapability() ?? new BiosCapabilities();

            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = string.Empty,
                Payload = cap.ToJson(),
                Type = ResponseType.immediate
            };
        }
    }
}
