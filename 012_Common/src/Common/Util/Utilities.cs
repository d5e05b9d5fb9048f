using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telrevex.Util
{
    /// <summary>
    /// The System Update add-in's data folder and its access rights.
    /// </summary>
    public class Utilities
    {
        private const string TEMP_FOLDER = "Temp";
        private static readonly string systemTemp = Path.GetTempPath();

        public static string AddinDataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "Vantage", "AddinData", "EvritraSystemUpdateAddin");
            }
        }

        public static void CreateSystemAddinDataFolder()
        {
            Directory.CreateDirectory(AddinDataFolder);
        }

        /// <summary>
        /// Creates the add-in data folder writable by SYSTEM and the administrators only
        /// </summary>
        public static void SetDirectoryPermission()
        {
            CreateSystemAddinDataFolder();
            CheckDirectoryPermission(AddinDataFolder);
        }

        /// <summary>
        /// Gives an existing folder the rights of the add-in data: full control to SYSTEM and the administrators,
        /// read to the users, nothing inherited
        /// </summary>
        public static void CheckDirectoryPermission(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            try
            {
                Directory.SetAccessControl(folder, security);
            }
            catch (PlatformNotSupportedException)
            {
                // a file system without Windows access lists keeps the folder's own rights
            }
        }

        /// <summary>
        /// Points TMP and TEMP of this process at the add-in's own temporary folder (true) or back at the system's (false)
        /// </summary>
        public static void SetEnvironmentVariableTMP(bool useAddinTemp)
        {
            string temp = systemTemp;
            if (useAddinTemp)
            {
                temp = Path.Combine(AddinDataFolder, TEMP_FOLDER);
                Directory.CreateDirectory(temp);
            }
            Environment.SetEnvironmentVariable("TMP", temp);
            Environment.SetEnvironmentVariable("TEMP", temp);
        }
    }
}
