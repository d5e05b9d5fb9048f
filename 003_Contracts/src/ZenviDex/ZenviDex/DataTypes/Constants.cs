/*
 * Registry path and value names for a user's shell folders. FileExistsValidation replaces <SID> in
 * the path.
 */
namespace Telrevex.DataTypes
{
    public class Constants
    {
        public const string RegKeyFolders = "HKEY_USERS\\<SID>\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders";
        public const string RegValueAppData = "AppData";
        public const string RegValueLocalAppData = "Local AppData";
    }
}
