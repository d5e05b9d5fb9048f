using System;
using System.IO;
using Telrevex.FileDownloader;

namespace Telrevex.UNCObject
{
    /// <summary>
    /// What the connector is asked to do on a repository path.
    /// </summary>
    public enum UNCAction
    {
        Connect,
        UNC_CONNECT = Connect,
        Query,
        IsFileExist,
        IsFolderExist,
        UNC_ISWRITABLE,
        GetSubFolder,
        GetFilesInFolder,
        QueryFile
    }

    /// <summary>
    /// Result of a connector action.
    /// </summary>
    public class GeneralStatus
    {
        public bool IsSuccess { get; set; }
    }

    public class FileOrFolderStatus : GeneralStatus
    {
        public string[] Files { get; set; } = new string[0];

        public string[] Folders { get; set; } = new string[0];
    }

    public class FileStatus : GeneralStatus
    {
        public string Extension { get; set; }

        public long FileSize { get; set; }

        public string FullName { get; set; }

        public string FileShortName { get; set; }
    }

    public class DownloadStatus : GeneralStatus
    {
        public long DownloadSize { get; set; }
    }

    /// <summary>
    /// Carries out the file actions on a repository for the engine and keeps the status of the last one in Current.
    /// The repository folder is read directly: a local folder or a share mounted on this machine.
    /// </summary>
    public class Connector
    {
        private const int BLOCK_SIZE = 8192;

        /// <summary>
        /// Status of the last action
        /// </summary>
        public object Current { get; private set; }

        public void DoEvent(UNCAction action, string path)
        {
            try
            {
                switch (action)
                {
                    case UNCAction.Connect:
                    case UNCAction.Query:
                    case UNCAction.IsFolderExist:
                        Current = new GeneralStatus { IsSuccess = Directory.Exists(path) };
                        break;
                    case UNCAction.IsFileExist:
                        Current = new GeneralStatus { IsSuccess = File.Exists(path) };
                        break;
                    case UNCAction.UNC_ISWRITABLE:
                        using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            Current = new GeneralStatus { IsSuccess = true };
                        }
                        break;
                    case UNCAction.GetSubFolder:
                        Current = new FileOrFolderStatus { IsSuccess = true, Folders = Directory.GetDirectories(path) };
                        break;
                    case UNCAction.GetFilesInFolder:
                        Current = new FileOrFolderStatus { IsSuccess = true, Files = Directory.GetFiles(path) };
                        break;
                    case UNCAction.QueryFile:
                        FileInfo file = new FileInfo(path);
                        Current = new FileStatus { IsSuccess = true, Extension = file.Extension, FileSize = file.Length, FullName = file.FullName, FileShortName = file.Name };
                        break;
                }
            }
            catch (Exception)
            {
                Current = action == UNCAction.GetSubFolder || action == UNCAction.GetFilesInFolder ? new FileOrFolderStatus() : action == UNCAction.QueryFile ? new FileStatus() : new GeneralStatus();
            }
        }

        /// <summary>
        /// Copies the bean's server file to its local path, reporting the bytes copied, until done or canceled
        /// </summary>
        public bool DoEventDownloadBean(FileToDownloadBean bean, ref bool cancel, downloadingDelegate downDelegate)
        {
            DownloadStatus status = new DownloadStatus();
            Current = status;
            try
            {
                using (FileStream source = new FileStream(bean.ServerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream target = new FileStream(bean.LocalPath, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[BLOCK_SIZE];
                    int read;
                    while (!cancel && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        status.DownloadSize += read;
                        if (downDelegate != null)
                        {
                            downDelegate(read);
                        }
                    }
                }
                status.IsSuccess = !cancel;
            }
            catch (Exception)
            {
                status.IsSuccess = false;
            }
            return status.IsSuccess;
        }
    }
}
