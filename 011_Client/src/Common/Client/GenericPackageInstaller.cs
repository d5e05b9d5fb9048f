/*
 * Chooses and supports package installers: GenericPackageInstallerFactory picks a CmdInstaller,
 * ShellInstaller or InfInstaller from the package's install type, and the abstract
 * GenericPackageInstaller holds the state they share. A subclass's InstallUpdate fills the cmd and
 * args fields through GetCmdArgs, may call ExtractFiles, and reports through progress, which
 * starts at 25 in the constructor and rises to 50 when extraction starts.
 */
using System;
using System.IO;
using Tvsu.Beans;
using Tvsu.Gur;
using Tvsu.Util;
using System.Collections;
using Telrevex.Util;
using Telrevex.XmlPackageProcessor;
using Tvsu.Engine;
using Tvsu.Util.Log;
using Tvsu.Environment;

namespace Tvsu.GenericPackageInstaller
{
    public class GenericPackageInstallerFactory
    {
        public static GenericPackageInstaller GetInstaller(Update update)
        {
            switch (update.Package.Install.Type)
            {
                case InstallType.CMD:
                    return new CmdInstaller(update);
                case InstallType.SHELL:
                    return new ShellInstaller(update);
                case InstallType.INF:
                    return new InfInstaller(update);
                default:
                    // Any other install type throws, so callers get no installer for unsupported
                    // packages.
                    throw new Exception(String.Format("Intallation {0} type is not supported", update.Package.Install.Type));
            }
        }
    }

    public abstract class GenericPackageInstaller : IUpdateInstaller
    {
        protected Update update;

        protected int progress;

        /// <summary>
        /// Values of all environment variables, read once when the type is first used; later
        /// changes to the environment are not seen here.
        /// </summary>
        private static System.Collections.ICollection collection = System.Environment.GetEnvironmentVariables().Values;

        protected bool isAdiminstrator;

        protected Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

        protected string cmd = "";

        protected string args = "";

        /// <summary>
        /// Defaults to false; CmdInstaller copies it into its result when the command file is
        /// missing.
        /// </summary>
        protected bool FILE_NOT_FOUND;


        public GenericPackageInstaller(Update update)
        {
            progress = 25;

            if (update == null)
            {
                // A null update throws NullReferenceException rather than ArgumentNullException,
                // so callers catching by type should expect that.
                throw new NullReferenceException("Null parameter passed to Generic Package Installer Constructor");
            }

            this.update = update;

            logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Update Local Directory: {0}", update.LocalPath));

            //This value is TRUE if a user is an administrator for an interactive process;
            //otherwise, the value is FALSE.
            isAdiminstrator = Telrevex.Util.EnvironmentUtilities.IsAdministrator;
        }

        /// <summary>
        /// The progress indicator value is an int value
        /// representing values from 0% to 100%. When value is 0 is because
        /// nothing has been done and 100 is finished.
        /// </summary>
        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
            }
        }

        public static bool FileExist(string fileName)
        {            
            return File.Exists(fileName);
        }
        
        /// <summary>
        /// Runs the extract command from the update's local folder, logging and swallowing every
        /// error; nothing is returned, so callers cannot tell whether extraction worked. The local
        /// cmd and args shadow the fields, so extraction never overwrites the install command held
        /// in them.
        /// </summary>
        protected void ExtractFiles(string extractCommand)
        {
            progress = 50;

            if (extractCommand == null || extractCommand.Length == 0)
            {
                logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("Extract command {0} do not exist", extractCommand));
                return;
            }
           
            string args = "";
            string cmd = "";
            try
            {
                GetCmdArgs(extractCommand, ref cmd, ref args);

                // The extractor may be an absolute path or one relative to LocalPath; either form
                // is accepted.
                if (!FileExist(cmd) && !FileExist(Path.Combine(update.LocalPath, cmd)))
                {
                    logger.Logger.Log(Telrevex.Util.Log.Level.WARN, String.Format("File {0} not found", cmd));
                    throw new FileNotFoundException("File not found");
                }

                WindowsServiceInstaller.ExecuteCommand(update.LocalPath, cmd, args);


                logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("{0} Extract command was executed sucessfully in {1} update", extractCommand, update.Title));

               
            }
            catch (Exception)
            {
                logger.Logger.Log(Telrevex.Util.Log.Level.ERROR, String.Format("An error ocurred extracting {0} command", extractCommand));
            }
        }

        abstract public bool InstallUpdate(ref int iReturnCode);

        /// <summary>
        /// Given a command line string this function separate the posible command and the args.
        /// the cmd passed as argument MUST contain an extension.
        /// </summary>
        /// <param name="cmdLine"></param>
        /// <param name="cmd"></param>
        /// <param name="args"></param>
        public static void GetCmdArgs(string cmdLine, ref string cmd, ref string args)
        {
            // The line is split on single spaces and rebuilt token by token until the text so far
            // ends in a known extension or msiexec, so paths with spaces survive. For "C:\Program
            // Files\T\setup.exe /s", cmd is "C:\Program Files\T\setup.exe" and args is " /s" with
            // its leading space.
            char[] separator = { ' ' };

            String[] cmds = cmdLine.Split(separator);
            string tempCmd = "";
            foreach (string currentcmd in cmds)
            {                
                tempCmd += currentcmd;

                if (tempCmd.ToLower().EndsWith(".exe") ||
                    tempCmd.ToLower().EndsWith(".cmd") ||
                    tempCmd.ToLower().EndsWith(".bat") ||
                    tempCmd.ToLower().EndsWith(".msi") ||
                    tempCmd.ToLower().EndsWith(".msu") ||
                    tempCmd.ToLower().EndsWith("msiexec") ||
                    tempCmd.ToLower().EndsWith("msiexec.exe"))
                {
                    break;
                }
                tempCmd += " ";
            }

            cmd = tempCmd;

            //There are no arguments use by cmd so we return
            if (tempCmd.Length >= cmdLine.Length)
            {
                // If no token ends in a known extension, cmd is the whole line plus a trailing
                // space and args is null; a line ending right at the executable also gives null
                // args.
                args = null;
                return;
            }

            // Calculate starting point for arguments.
            args = cmdLine.Substring(tempCmd.Length);
        }
    }

}
