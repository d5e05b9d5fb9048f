/*
 * Manages the file symbolic links that expose each client's current app files in its folder. It
 * keeps a read handle open on every link or file it locks, and those handles are stored in
 * LinkFileHandles. InitLinkFiles rebuilds links from the highest version folder of every package
 * and refreshes each client's version file. Link removal unlocks before deleting, and link
 * creation locks afterwards. GetSourceFile resolves a link to its final target path, which
 * UpdateManager uses to read versions from folder names.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline
{
    public class LinkFileHelper
    {
        public static void InitLinkFiles()
        {
            try
            {
                if (!Directory.Exists(UpdateManager.AppsLocation))
                {
                    return;
                }

                foreach (var appDirInfo in new DirectoryInfo(UpdateManager.AppsLocation).GetDirectories())
                {
                    try
                    {
                        var packagesDir = Path.Combine(appDirInfo.FullName, "Packages");
                        if (!Directory.Exists(packagesDir))
                        {
                            continue;
                        }

                        foreach (var packageDirInfo in new DirectoryInfo(packagesDir).GetDirectories())
                        {
                            // Only folder names that parse as versions are considered, compared
                            // numerically so 1.10.0 ranks above 1.9.0; leftover "_temp" folders
                            // don't parse and are skipped.
                            var latestDir = packageDirInfo.GetDirectories()
                                .Where(dir => System.Version.TryParse(dir.Name, out _))
                                .OrderByDescending(dir => Version.Parse(dir.Name)).FirstOrDefault();
                            if (latestDir == null)
                            {
                                continue;
                            }

                            foreach (var sourceFile in latestDir.GetFiles())
                            {
                                var linkFile = Path.Combine(appDirInfo.FullName, sourceFile.Name);
                                CreateSymbolicLink(linkFile, sourceFile.FullName);
                            }
                        }

                        // Client folder names are lower-cased to match the ids the commands use
                        // elsewhere.
                        UpdateManager.UpdateVersionFile(appDirInfo.Name.ToLowerInvariant());
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn("Exception while init Symbolic Link. Exception: " + e.Message);
                    }
                }
            }
            catch (TargetInvocationException e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

        }

        public static void CreateSymbolicLink(string linkFile, string targetFile)
        {
            try
            {
                // Whatever sits at the link path is unlocked and deleted first, because a symbolic
                // link can't be created over an existing name.
                RemoveSymbolicLink(linkFile);
                Kernel32.CreateSymbolicLink(linkFile, targetFile, Kernel32.SymbolicLinkType.SYMBOLIC_LINK_FLAG_FILE);
                LockFile(linkFile);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while create Symbolic Link. Exception: " + e.Message);
            }
        }

        public static void RemoveSymbolicLink(string linkFile)
        {
            try
            {
                if (File.Exists(linkFile))
                {
                    UnLockFile(linkFile);
                    File.Delete(linkFile);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while remove Symbolic Link. Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Opens the path with backup semantics, which follows the link, and asks for the final
        /// path in DOS form. The "\\?\" prefix is stripped, so "\\?\C:\x\a.xml" becomes
        /// "C:\x\a.xml". A zero-length result or an exception gives an empty string.
        /// </summary>
        public static string GetSourceFile(string linkFile)
        {
            try
            {
                using (var handle = Kernel32.CreateFile(linkFile, Kernel32.FileAccess.FILE_GENERIC_READ, FileShare.Read, null, FileMode.Open, FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS))
                {
                    var b = new System.Text.StringBuilder(1024);
                    var size = Kernel32.GetFinalPathNameByHandle(handle, b, 1024, Kernel32.FinalPathNameOptions.VOLUME_NAME_DOS);
                    var path = string.Empty;
                    if (size != 0)
                    {
                        path = b.ToString();
                    }

                    if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                    {
                        path = path.Substring(4);
                    }

                    return path;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while remove link source file. Exception: " + e.Message);
            }

            return string.Empty;
        }


        /// <summary>
        /// Paths are normalized to lower-cased full paths so lock and unlock match regardless of
        /// case or relative form. A reparse point is opened with FILE_FLAG_OPEN_REPARSE_POINT, so
        /// the handle holds the link itself and not its target. The read-only sharing mode keeps
        /// other handles from writing to or deleting the file while it is held.
        /// </summary>
        public static void LockFile(string filePath)
        {
            try
            {
                filePath = NormalizeFilePath(filePath);
                var isSymbolicLink = (File.GetAttributes(filePath) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
                var handle = Kernel32.CreateFile(filePath, Kernel32.FileAccess.FILE_GENERIC_READ, FileShare.Read, null, FileMode.Open, isSymbolicLink ? FileFlagsAndAttributes.FILE_FLAG_OPEN_REPARSE_POINT : FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL);
                // Success of the open is judged by the thread's last error, not by the returned
                // handle.
                var lastError = Kernel32.GetLastError();
                if (!lastError.Succeeded)
                {
                    LogUtil.Logger.Warn($"Failed to Create Symbolic Link: {lastError}");
                    return;
                }

                LinkFileHandles[filePath] = handle;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while lock file. Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Removes and closes the stored handle for the normalized path; a path that was never
        /// locked leaves nothing to do.
        /// </summary>
        public static void UnLockFile(string linkFile)
        {
            try
            {
                linkFile = NormalizeFilePath(linkFile);
                if (LinkFileHandles.TryRemove(linkFile, out var handle) && !handle.IsInvalid)
                {
                    handle.Dispose();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while unlock file. Exception: " + e.Message);
            }
        }

        private static string NormalizeFilePath(string filePath)
        {
            return Path.GetFullPath(filePath).ToLowerInvariant();
        }

        /// <summary>
        /// Open lock handles keyed by normalized path; an entry lives from LockFile until
        /// UnLockFile removes it.
        /// </summary>
        public static ConcurrentDictionary<string, Kernel32.SafeHFILE> LinkFileHandles { get; } = new ConcurrentDictionary<string, Kernel32.SafeHFILE>();
    }
}
