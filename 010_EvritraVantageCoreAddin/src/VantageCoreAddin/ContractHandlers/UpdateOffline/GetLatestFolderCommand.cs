/*
 * Answers a request for the client's web-app folder. It returns the folder path when the client id
 * passes validation and the folder exists, otherwise a null payload. It also clears the client's
 * update flag, so the status command reports no pending update until the next run downloads
 * something.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    internal class GetLatestFolderCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                // A null clientId makes this indexer throw, so an invalid id ends in the 498
                // response rather than a null payload.
                UpdateManager.AnyUpdate[clientId] = false;
                string path = null;
                var folder = Path.Combine(UpdateManager.AppsLocation, clientId);
                // A missing folder is still reported as success, only with a null payload.
                if (!string.IsNullOrEmpty(clientId) && Directory.Exists(folder))
                {
                    path = folder;
                }

                return new Response
                {
                    Payload = path,
                    ErrorCode = 0,
                    ErrorDesc = "Succeed"
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to GetLatestValidatedFolder, error: {e.Message}");
                return new Response
                {
                    ErrorCode = 498,
                    ErrorDesc = "Failed"
                };
            }
        }
    }
}
