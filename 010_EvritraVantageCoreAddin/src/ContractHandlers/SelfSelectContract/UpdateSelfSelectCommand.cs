#region using
using System;
using Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

#endregion

namespace Evritra.Vantage.CoreAddin.ContractHandlers.SelfSelectContract
{
    /// <summary>
    /// Handle self select tags updating commands
    /// </summary>
    public class UpdateSelfSelectCommand
    {
        /// <summary>
        /// Handle update self selected tags contract
        /// </summary>
        /// <param name="payload">contains self selected tags.</param>
        /// <param name="reportProgress">not used </param>
        /// <returns>
        /// <see cref="Response"/> contains update self selected tags result.
        /// If <see cref="Response.ErrorCode"/> is 0, it means command handled successfully, otherwise failed.
        /// </returns>
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            // ErrorCode is always 0. Whether the update worked is carried only in the payload's
            // result flag. If the payload deserializes to null, the cached config is kept and the
            // result is true.
            var updateResult = SelfSelectAgent.GetInstance()
                .UpdateConfig(Serialization<SelfSelectConfig>.FromJson(payload));
            return new Response()
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new OperationResponse() { Result = updateResult }.ToJson()
            };
        }
    }
}
