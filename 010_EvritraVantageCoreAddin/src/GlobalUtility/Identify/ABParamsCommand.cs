/*
 * Answers with the SMBIOS device identifier, wrapped in an ABParamsResponse and serialized to
 * JSON; the payload and progress callback are not read.
 */
using Evritra.Vantage.CoreAddin.PayloadTypes.ConfigInfo;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.ConfigInfo
{
    internal static class ABParamsCommand
    {
        #region Public Methods

        public static Response Handle(string payload, Action<Response> progressCallback)
        {

            return new Response
            {
                Payload = GetABParams().ToJson()
            };
        }

        /// <summary>
        /// Reads Device.Smbios on each call and copies only EvritraDeviceId into the response.
        /// </summary>
        public static ABParamsResponse GetABParams()
        {
            ISmbInfo smbios = Device.Smbios;

            return new ABParamsResponse
            {
                DeviceId = smbios.EvritraDeviceId
            };
        }
        #endregion
    }
}
