/*
 * Writes registry values from a JSON request and then returns the resulting state of the same
 * locations. Each requested key is written only if its location starts, ignoring case, with an
 * entry in WhiteList; other keys are skipped without any error. Before writing, SymLinkKeyHelper
 * checks the key and its parents, and a link aborts the whole request. After the loop the same
 * payload goes to RequestKeyChildrenCommand.Handle, whose payload is attached to this response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Vantage.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.RegContract
{
    public class RequestSetKeyChildrenCommand
    {
        private static readonly IRegistryQuery RegistryQuery = Device.Registry;
        private static readonly IEnumerable<string> WhiteList =
                new List<string>() {"HKCU\\SOFTWARE\\Evritra"};

        public static Response Handle(string payload,
            Action<Response> reportProgress = null)
        {
            var request = Serialization<KeyChildrenRequest>.FromJson(payload);
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            foreach (var key in request.KeyList)
            {
                try
                {
                    if (WhiteList.Any(w=> key.Location.StartsWith(w, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (SymLinkKeyHelper.IsSymlinkRegistryKey(key.Location))
                        {
                            // A link stops processing at once: keys already written stay written,
                            // later keys are not touched, and this response carries no payload.
                            response = new Response
                            {
                                ErrorCode = (int)ResponseError.ECException,
                                ErrorDesc = "Write Regkey exception: " + key.Location + " is a symbolic link!!"
                            };
                            return response;
                        }
                        foreach (var keyChild in key.KeyChildren)
                        {
                            // Missing keys are created; DWord children are written as REG_DWORD
                            // and every other kind as REG_SZ.
                            RegistryQuery.WriteValue(key.Location,
                                keyChild.Name,
                                keyChild.Value,
                                createIfNotPresent: true,
                                type: keyChild.Type == RegistryKind.DWord ? RegistryValueType.REG_DWORD : RegistryValueType.REG_SZ);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure on one key is recorded in the shared response and the loop goes on
                    // to the next key; a later success does not clear the error.
                    LogUtil.Logger.Error(e.Message);
                    response.ErrorCode = (int)ResponseError.ECException;
                    response.ErrorDesc = "Write Regkey exception:" + e.Message;
                }
            }
            var result = RequestKeyChildrenCommand.Handle(payload, reportProgress);
            response.Payload = result.Payload;
            return response;
        }
    }
}
