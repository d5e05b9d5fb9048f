#region using
using System;
using Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;
using Evritra.VantageService.Utilities.Contract;

#endregion

namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract
{
    /// <summary>
    /// Get self select command handler
    /// </summary>
    public class GetSelfSelectCommand
    {
        /// <summary>
        /// Handle get self selected tags contract
        /// </summary>
        /// <param name="payload">not used</param>
        /// <param name="reportProgress">not used</param>
        /// <returns>
        /// <see cref="Response"/> contains self selected tags.
        /// If <see cref="Response.ErrorCode"/> is 0, it means command handled successfully, otherwise failed.
        /// </returns>
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            // GetConfig rereads the stored setting on every call and fires SelfSelectChanged when
            // it yields a config. Payload is null when no config comes back, and ErrorCode stays 0
            // either way.
            var config = SelfSelectAgent.GetInstance().GetConfig();
            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = config?.ToJson()
            };
        }
    }
}
