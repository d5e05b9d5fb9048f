/*
 * Handles the offline update request. It validates and lower-cases the client id, records the
 * launch time, then runs the update synchronously. Any exception becomes a response carrying its
 * HResult and message. GetLowerClientId is shared with the status and folder commands, so all of
 * them key state by the same lower-cased id, and that id must name a single folder directly under
 * AppsLocation.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class UpdateOfflineCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = GetLowerClientId(req);
                if (clientId == null)
                {
                    return new Response()
                    {
                        ErrorCode = 498,
                        ErrorDesc = "ClientId can not be null!"
                    };
                }
                // The launch time is stored before the update runs, so it is recorded even when
                // the update is refused or fails.
                TimeSettings.UpdateLastLaunchTime(clientId, DateTime.Now);
                UpdateManager.PerformWebAppUpdate(clientId);
                return new Response()
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed"
                };
            }
            catch (Exception e)
            {
                // A disabled switch and a run already in progress also arrive here as exceptions,
                // so their messages reach the caller as the error description.
                LogUtil.Logger.Error($"Exception while PerformWebAppUpdate,exception:{e.Message}!");
                return new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message
                };
            }
        }

        /// <summary>
        /// Reads ClientId by reflection, so any Request type with that property works. Returns null
        /// when the property is absent, its value is null, the id fails the folder check, or
        /// reflection throws.
        /// </summary>
        public static string GetLowerClientId(Request req)
        {
            try
            {
                var clientProperty = req.GetType().GetProperty("ClientId");
                if (clientProperty != null)
                {
                    var clientId = clientProperty.GetValue(req)?.ToString().ToLowerInvariant();
                    if (clientId != null && !IsFolderUnderAppsLocation(clientId))
                    {
                        LogUtil.Logger.Error($"Invalid ClientId: {clientId}");
                        return null;
                    }

                    return clientId;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while GetClientId,exception:{e.Message}!");
            }

            return null;
        }

        private static bool IsFolderUnderAppsLocation(string name)
        {
            // Rejects empty names and any invalid file-name character, which on Windows includes
            // both path separators.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            // The combined path must resolve to a direct child of the apps folder with the same
            // name. ".." and "." fail because GetFullPath collapses them to another folder, and
            // "abc." fails because the trailing dot is dropped and the file name no longer
            // matches.
            var baseDir = Path.GetFullPath(UpdateManager.AppsLocation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(baseDir, name));
            return string.Equals(Path.GetDirectoryName(full), baseDir, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(full), name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
