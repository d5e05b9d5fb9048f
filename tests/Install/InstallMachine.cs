using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Program.Tests.Engine;
using Program.Tests.Scan;
using Telrevex.Util;

namespace Program.Tests.Install
{
    /// <summary>
    /// The machine of a scan (ScanMachine) whose repository's packages install: each package's installer is one small
    /// signed program (setup.exe, signed by a publisher the user trusts) that its command line runs. Dispose removes what
    /// the installs leave: the task list, the add-in's database of the last check, the history file, the
    /// "ContinueAfterReboot" entry and the time of the last install.
    /// </summary>
    sealed class InstallMachine : IDisposable
    {
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>Where the engine records the time of an install.</summary>
        const string AddinKey = @"SOFTWARE\WOW6432Node\Evritra\SystemUpdateAddin";
        /// <summary>The session files the engine names with "\" (one file name each here), and the add-in's database.</summary>
        public static readonly string TaskList = Path.Combine(Utilities.AddinDataFolder, @"session\UpdateTaskList.xml");
        static readonly string[] SessionFiles =
        {
            TaskList, Path.Combine(Utilities.AddinDataFolder, @"session\UpdateHistory.xml"),
            Path.Combine(Utilities.AddinDataFolder, "session", "PluginDataBase.json")
        };

        public readonly ScanMachine Scan;
        readonly AuthenticodeSigner signer = new AuthenticodeSigner();
        readonly string installer = Path.Combine(ProgramStart.NewFolder(), "setup.exe");
        /// <summary>
        /// Where the installers mark what they installed: a path in lower case, as the engine looks for a file of a
        /// DetectInstall rule in lower case (a file system of Windows ignores the case).
        /// </summary>
        readonly string marks = Path.Combine(Path.GetTempPath(), "programtests-" + Guid.NewGuid().ToString("n"));

        public InstallMachine(string appSettings = "<add key=\"RepositoryLocation\" value=\"{0}\"/>")
        {
            foreach (string file in SessionFiles)
                File.Delete(file);
            Scan = new ScanMachine(appSettings);
            Directory.CreateDirectory(marks);
            // the installer leaves its mark (args[1]) when it succeeds (exits with 0), and exits with the code args[0] names
            AuthenticodeSigner.Compile(installer, "if (args[0] == \"0\") System.IO.File.WriteAllText(args[1], \"installed\"); return int.Parse(args[0]);");
            signer.Sign(installer);
        }

        public string Mark(string id)
        {
            return Path.Combine(marks, id);
        }

        /// <summary>
        /// Adds a package whose installer exits with exitCode, successful by the return codes rc, applicable by its rules; it
        /// is installed (its DetectInstall) when the installer left its mark.
        /// </summary>
        public void Add(string id, int exitCode, string rc = "0", string reboot = "NONE", string docs = "", string rules = ScanMachine.Applies)
        {
            Directory.CreateDirectory(Path.Combine(Scan.Repository.Folder, id));
            File.Copy(installer, Path.Combine(Scan.Repository.Folder, id, "setup.exe"));
            Scan.Repository.Add(id, rules + "<DetectInstall><_FileExists>" + Mark(id) + "</_FileExists></DetectInstall>"
                + "<Install type=\"CMD\" rc=\"" + rc + "\" default=\"EN\"><Cmdline id=\"EN\">%PACKAGEPATH%\\setup.exe " + exitCode + " " + Mark(id)
                + "</Cmdline></Install>", null, null, "setup.exe", reboot, docs);
        }

        /// <summary>The package's folder in the engine's session, where its files are downloaded.</summary>
        public static string SessionFolder(string id)
        {
            return Path.Combine(Utilities.AddinDataFolder, "session", "Repository", id);
        }

        /// <summary>
        /// The package's installer where a finished download leaves it: here the download stops at kernel32's MoveFileEx,
        /// which renames the downloaded ".$tmp" part into place (Windows-only).
        /// </summary>
        public void Downloaded(string id)
        {
            Directory.CreateDirectory(SessionFolder(id));
            File.Copy(installer, Path.Combine(SessionFolder(id), "setup.exe"), true);
        }

        /// <summary>The task list's stage and each package's state ("id=state"), in the order of their ids.</summary>
        public static string[] Tasks()
        {
            XElement list;
            using (Stream file = File.OpenRead(TaskList))
                list = XDocument.Load(file).Root;
            return new[] { (string)list.Element("Stage") }.Concat(list.Descendants("UpdateStatus")
                .Select(p => p.Element("PackageID").Value + "=" + p.Element("Status").Value).OrderBy(p => p)).ToArray();
        }

        public void Dispose()
        {
            Scan.Dispose();
            signer.Dispose();
            Directory.Delete(marks, true);
            foreach (string file in SessionFiles)
                File.Delete(file);
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RunKey, true))
                run?.DeleteValue("ContinueAfterReboot", false);
            using (RegistryKey addin = Registry.LocalMachine.OpenSubKey(AddinKey, true))
                addin?.DeleteValue("InstallTime", false);
        }
    }
}
