// Stand-in for the Vantage service SDK's SystemSecureFolder (Evritra.VantageService.Utilities.FileSystemUtil):
// creates the service's folders. The Windows ACLs it sets (admins / SYSTEM only) have no counterpart under
// Mono; the folder is created as the service's own. Callers also reach this namespace as FileSystemUtil
// through the global alias in Program.csproj.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        public static bool CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"CreateFolder {path}: {e.Message}");
                return false;
            }
        }

        public static bool CreateFolderSystemAccessOnly(string path) => CreateFolder(path);
    }
}
