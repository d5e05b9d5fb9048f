using System.IO;

namespace Common.IOWrappers
{
    /// <summary>
    /// The file system calls that the notification code makes, behind an interface.
    /// </summary>
    public interface IDirectoryWrapper
    {
        string[] GetFiles(string path, string searchPattern);
    }

    public class DirectoryWrapper : IDirectoryWrapper
    {
        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
    }
}
