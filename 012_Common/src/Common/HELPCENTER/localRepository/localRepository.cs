/*
 * Searches a repository share for package XML files and turns each match into a Descriptor holding
 * its size, file name and a path. GetPackagesFromFolder starts at the share's subfolders and hands
 * each one to FindFile. FindFile adds its matches to the shared static FileList and only goes
 * deeper into folders where nothing matched. Folder and file queries on that path go through the
 * UNCAuthenticator connector when ConnectFromConnector is set, and through System.IO otherwise.
 * GetPackages instead uses System.IO alone and lists every XML file in the share, or in the whole
 * tree, with no folder-name check. All state is static and shared by every caller.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Telrevex.Helpcenter.Quest;
using Telrevex.Util.Log;
using Telrevex.UNC_Authenticator;
using Telrevex.UNCObject;

namespace Telrevex.Helpcenter.LocalRepository
{
    public class RepositoryFolderSearch
    {
        /// <summary>
        /// Must be assigned before a search starts, because the helpers call logger.Log on it
        /// directly.
        /// </summary>
        private static ILogger logger;

        public static ILogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        private const string XML_EXTENSION = ".xml";
        /// <summary>
        /// Receives the Descriptors that FindFile finds; GetPackagesFromFolder replaces it with a
        /// new list at the start of each call.
        /// </summary>
        private static ArrayList FileList;

        /// <summary>
        /// Set by FindFile to the folder it is about to scan, so a caller can see the search's
        /// progress.
        /// </summary>
        public static string CurrentSearchingFolder;
        /// <summary>
        /// Optional callback that FindFile invokes with each folder path before scanning it.
        /// </summary>
        public static searchingFolderDelegate sfolderDelegate;

        /// <summary>
        /// Returns the immediate subfolders of the share; in connector mode with no connector set,
        /// the initial empty array is returned.
        /// </summary>
        private static string[] GetDirectoryFromShareFolder(string folderName)
        {
            string[] aryDirectory = new string[0];
            if (UNCAuthenticator.ConnectFromConnector)
            {
                Connector conn = UNCAuthenticator.UNCConnector;
                if (conn != null)
                {
                    conn.DoEvent(UNCObject.UNCAction.GetSubFolder, folderName);
                    // The connector reports its answer through Current, so the value is read only
                    // after DoEvent has run.
                    FileOrFolderStatus status = (FileOrFolderStatus)conn.Current;
                    aryDirectory = status.Folders;
                }
            }
            else
                aryDirectory = Directory.GetDirectories(folderName);
            logger.Log(Level.Info, "get sub folder of share folder: " + folderName + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector);

            return aryDirectory;
        }

        /// <summary>
        /// This function gets the packages info under a share folder
        /// </summary>
        /// <param name="shareName"></param>
        /// <returns>Descriptor[]</returns>
        public static Descriptor[] GetPackagesFromFolder(string shareName)
        {
            string[] aryDirectory = GetDirectoryFromShareFolder(shareName);
            FileList = new ArrayList();
            // A share with no subfolders gives null, not an empty array, and files lying directly
            // in the share are never examined here.
            if (aryDirectory.Length == 0)
            {
                logger.Log(Level.Severe, "The local repository folder is empty, an exception is going to be thrown");
                return null;
            }
            else
            {
                for (int i = 0; i < aryDirectory.Length; i++)
                {
                    try
                    {
                        // A failure in one subfolder is logged and skipped, so the remaining
                        // subfolders still add their packages.
                        FindFile(aryDirectory[i], shareName);
                    }
                    catch (Exception)
                    {
                        logger.Log(Level.Severe, "An error ocurred while accesing a directory under " + shareName + " for the directory " + aryDirectory[i]);
                        //Continue looking for package in next directory list.
                    }
                }
                return FileList.ToArray(typeof(Descriptor)) as Descriptor[];
            }
        }

        /// <summary>
        /// get files in a folder
        /// </summary>
        /// <param name="folder"></param>
        /// <returns>string[]</returns>
        private static string[] FilesInFolder(string folder)
        {
            // Same connector-or-System.IO choice as for subfolders, but returns file paths; with
            // no connector the result stays empty.
            string[] res = new string[0];
            if (UNCAuthenticator.ConnectFromConnector)
            {
                Connector connector = UNCAuthenticator.UNCConnector;
                if (connector != null)
                {
                    connector.DoEvent(UNCObject.UNCAction.GetFilesInFolder, folder);
                    FileOrFolderStatus status = (FileOrFolderStatus)connector.Current;
                    res = status.Files;
                }
            }
            else
                res = Directory.GetFiles(folder);

            logger.Log(Level.Info, "get files from a folder: " + folder + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector);
            return res;
        }

        /// <summary>
        /// Lists the subfolders of a nested folder for FindFile's descent, with the same fallback
        /// to an empty array.
        /// </summary>
        private static string[] ChildFoldersInFolder(string folder)
        {
            string[] childFolders = new string[0];
            if (UNCAuthenticator.ConnectFromConnector)
            {
                Connector connector = UNCAuthenticator.UNCConnector;
                if (connector != null)
                {
                    connector.DoEvent(UNCObject.UNCAction.GetSubFolder, folder);
                    FileOrFolderStatus status = (FileOrFolderStatus)connector.Current;
                    childFolders = status.Folders;
                }
            }
            else
                childFolders = Directory.GetDirectories(folder);

            logger.Log(Level.Info, "get child folders from a folder: " + folder + "\n\rconnectFromConnector = " + UNCAuthenticator.ConnectFromConnector);
            return childFolders;
        }

        /// <summary>
        /// Finds a file and adds a Descriptor to the FileList
        /// Recursive on the repository Folders
        /// </summary>
        /// <param name="folder">The absolute path of the Folder</param>
        private static void FindFile(string folder, string shareName)
        {
            // Publishing the folder and notifying the callback happen before the scan, so a
            // display shows the folder while it is being read.
            CurrentSearchingFolder = folder;
            if (sfolderDelegate != null)
            {//let window show the processing folder
                sfolderDelegate(folder);
            }
            ArrayList al = new ArrayList(FilesInFolder(folder));
            Descriptor desc = new Descriptor();
            bool found = false;
            foreach (string ph in al)
            {
                string extension = string.Empty;
                desc = new Descriptor();
                string fullname = string.Empty;
                string shortname = string.Empty;
                int length = 0;
                // Extension, size and both names are taken from a connector FileStatus or from a
                // FileInfo, whichever mode is active.
                if (UNCAuthenticator.ConnectFromConnector)
                {
                    Connector connector = UNCAuthenticator.UNCConnector;
                    connector.DoEvent(UNCObject.UNCAction.QueryFile, ph);
                    FileStatus fileStatus = (FileStatus)connector.Current;

                    extension = fileStatus.Extension;
                    length = (int)fileStatus.FileSize;
                    fullname = fileStatus.FullName;
                    shortname = fileStatus.FileShortName;
                }
                else
                {
                    var fileInfo = new FileInfo(ph);
                    extension = fileInfo.Extension;
                    length = (int)fileInfo.Length;
                    shortname = fileInfo.Name;
                    fullname = fileInfo.FullName;
                }
                // The extension is compared in lower case, so ".XML" and ".xml" both match.
                if (extension.ToLower(CultureInfo.InvariantCulture) == XML_EXTENSION)
                {//It has the extension that we want to get
                    // The package name is the last path segment. For "C:\Repo\Pkg1" it is "Pkg1".
                    // A trailing separator leaves an empty last part, and every file name starts
                    // with the empty string.
                    string[] parts = folder.Split(Path.DirectorySeparatorChar);
                    string pkgName = parts[parts.Length - 1];
                    //Check if the name of the folder is equals to the name of the package
                    if (shortname.ToLower(CultureInfo.InvariantCulture).StartsWith(pkgName.ToLower(CultureInfo.InvariantCulture)))
                    {
                        if (logger.IsLoggeable(Level.Fine))
                            logger.Log(Level.Fine, "Adding to candidate list->" + fullname);
                        desc = new Descriptor();
                        // The full name is lowered but the share is only measured, so the cut
                        // below relies on the full path beginning with a string of the share's
                        // length.
                        fullname = fullname.ToLower(CultureInfo.InvariantCulture);
                        string shareLower = shareName.ToLower(CultureInfo.InvariantCulture);
                        desc.Size = length;
                        desc.FileName = shortname;
                        // For share "C:\Repo" (7 characters) and full name
                        // "c:\repo\pkg1\pkg1.xml", Substring(7) gives "\pkg1\pkg1.xml", a path
                        // relative to the share.
                        desc.Url = fullname.Substring(shareLower.Length);
                        // With share "C:\Repo\" (8 characters), the cut gives "pkg1\pkg1.xml", and
                        // the separator is added to make "\pkg1\pkg1.xml".
                        desc.Url = desc.Url.StartsWith(Path.DirectorySeparatorChar.ToString()) ? desc.Url : Path.DirectorySeparatorChar + desc.Url; // If there is not '\' at the beggining of the string we add it
                        FileList.Add(desc);
                        found = true;
                    }
                }
            }
            //We only search XML files in the first level and not descend into subfolders after finding
            if (!found)
            {
                // Each child gets the same shareName, so Urls found deeper down stay relative to
                // the original share root.
                string[] folders = ChildFoldersInFolder(folder);
                foreach (string f in folders)
                {
                    FindFile(f, shareName);
                }
            }
        }

        /// <summary>
        /// Looks only at the folder's own files, always through System.IO. Unlike FindFile, it
        /// stores the full lowercased path as Url and lowercases FileName.
        /// </summary>
        private static ArrayList GetFiles(string shareName)
        {
            var descriptors = new ArrayList();
            var descriptor = new Descriptor();
            var dirInfo = new DirectoryInfo(shareName);
            var files = new ArrayList(dirInfo.GetFiles());
            foreach (FileInfo file in files)
            {
                if (string.Compare(file.Extension, XML_EXTENSION, true, CultureInfo.InvariantCulture) == 0)
                {
                    descriptor = new Descriptor();
                    descriptor.Url = file.FullName.ToLower();
                    descriptor.Size = (int)file.Length;
                    descriptor.FileName = file.Name.ToLower();
                    descriptors.Add(descriptor);
                }
            }
            return descriptors;
        }

        /// <summary>
        /// Depth first: it adds the folder's own XML files, then recurses into each subfolder. The
        /// same list is passed down and returned, so results come in pre-order and a caller can
        /// append to an existing list.
        /// </summary>
        public static ArrayList GetPackagesFromSubfolder(string shareName, ArrayList descriptorList)
        {
            string[] folders = Directory.GetDirectories(shareName);
            descriptorList.AddRange(GetFiles(shareName));
            foreach (var folder in folders)
            {
                descriptorList = GetPackagesFromSubfolder(folder, descriptorList);
            }
            return descriptorList;
        }

        /// <summary>
        /// This function gets the packages info under a share folder
        /// </summary>
        /// <param name="shareName"></param>
        /// <returns></returns>
        public static Descriptor[] GetPackages(string shareName, bool searchPackageInSubfolder)
        {
            ArrayList descriptorList = new ArrayList();
            // False lists only the share root's XML files; true covers every folder below it as
            // well.
            if (!searchPackageInSubfolder)
            {
                descriptorList = GetFiles(shareName);
            }
            else
            {
                descriptorList = GetPackagesFromSubfolder(shareName, new ArrayList());
            }
            return descriptorList.ToArray(typeof(Descriptor)) as Descriptor[];
        }
    }
}
