using System;
using System.IO;

namespace Telrevex.Util
{
    /// <summary>
    /// Disk space and file removal helpers.
    /// </summary>
    public class DiskUtilities
    {
        private const string LONG_PATH_PREFIX = @"\\?\";
        private const int MAX_PATH = 260;

        /// <summary>
        /// Free bytes available on the drive holding the path ("C:", "C:\dir" or a folder of a mounted file system)
        /// </summary>
        public static ulong AvailableDiskSpaceByAPI(string path)
        {
            string full = Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            DriveInfo drive = null;
            foreach (DriveInfo candidate in DriveInfo.GetDrives())
            {
                string root = candidate.RootDirectory.FullName;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (drive == null || root.Length > drive.RootDirectory.FullName.Length))
                {
                    drive = candidate;
                }
            }
            if (drive == null)
            {
                throw new IOException("No drive holds " + path);
            }
            return (ulong)drive.AvailableFreeSpace;
        }

        /// <summary>
        /// Deletes a file, also when its path is longer than MAX_PATH
        /// </summary>
        public static void DeleteFileLongPath(string path)
        {
            File.Delete(ToLongPath(path));
        }

        /// <summary>
        /// Deletes a folder with all its content, read-only files too
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }

        public static void CopyFile(string source, string destination, bool failIfExists)
        {
            File.Copy(ToLongPath(source), ToLongPath(destination), !failIfExists);
        }

        private static string ToLongPath(string path)
        {
            if (Path.DirectorySeparatorChar == '\\' && path.Length >= MAX_PATH && !path.StartsWith(@"\\"))
            {
                return LONG_PATH_PREFIX + path;
            }
            return path;
        }
    }
}
