/*
 * Runs the in-process machine-information gatherer with one of several fixed argument sets and
 * wraps the XML file it writes in an EgatherParser. Each public Execute method pairs an output
 * name constant with an argument string whose -filename value is that same name under egatherPath.
 * ExecuteEgather then runs the gather and expects the file at that name plus .XML. The class keeps
 * no results between calls, so calls differ only in their arguments.
 */
using System;
using System.IO;
using Tvsu.Egather.Exceptions;
using Tvsu.Environment;
using Tvsu.Egather;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Tvsu.Egather
{
    public class EgatherExecutor
    {
        private const string EGATHERFILE = "ia.exe";
        private static string tvsuDirectory = EnvironmentManager.InstallDirectory;
        private static string installDirectory = EnvironmentManager.InstallDirectory;
        
       
        /// <summary>
        /// Per-user output folder ending in a separator, so file names can be appended directly. It
        /// is declared before the argument fields because static initializers run in text order;
        /// placed below them, those strings would be built with a null path and so without the
        /// folder.
        /// </summary>
        public static string egatherPath = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "egather") + Path.DirectorySeparatorChar;

        private const string EGATHERFILECOMPLETE = "sysreco";
        private const string EGATHERFILEMIN = "sysrecomin";
        private const string EGATHERFILEFIRMWARE = "firmware";
        private const string EGATHERFILEALLHARDWAREID = "allhardwareid";
        private const string EGATHERFILEONEHARDWAREID = "onehardwareid";

        /// <summary>
        /// The path is joined to -filename with no space between them, so after the split on spaces
        /// in ExecuteEgather it arrives as part of that same argument.
        /// </summary>
        private static string egatherCompleteArgs = "-filename" + egatherPath + EGATHERFILECOMPLETE + " -silent -local -section SYSTEM_SUMMARY Installed_Software Firmware_Information DEVICE_DRIVERS_AND_SERVICES DEVICE_MANAGER_SETTINGS -p device_manager enable_hardwareid";
        private static string egatherMinimalArgs = "-filename" + egatherPath + EGATHERFILEMIN + " -probes SYSTEM_SUMMARY -local";
        /// <summary>
        /// Complete and after-install runs both write sysreco, so they overwrite one file. The
        /// after-install set differs only by leaving out DEVICE_MANAGER_SETTINGS.
        /// </summary>
        private static string egatherAfterInstallArgs = "-filename" + egatherPath + EGATHERFILECOMPLETE + " -silent -local -section SYSTEM_SUMMARY Installed_Software Firmware_Information DEVICE_DRIVERS_AND_SERVICES -p device_manager enable_hardwareid";


        private static string egatherFirmwareArgs = "-filename" + egatherPath + EGATHERFILEFIRMWARE + " -silent -local -section Firmware_Information";

        /// <summary>
        /// Public path of the file written by ExecuteEgatherAllHardwareId; it must stay in step
        /// with the name passed to egatherHardwareIdArgs.
        /// </summary>
        public static string EgatherAllHardwareIdFilePath = egatherPath + EGATHERFILEALLHARDWAREID + ".XML";
        /// <summary>
        /// Shared by the all- and one-hardware-id runs, which differ only in output name;
        /// ExecuteEgatherOneHardwareId appends the id after -hardwareid.
        /// </summary>
        private static string egatherHardwareIdArgs(string filename)
        {
            return "-filename" + egatherPath + filename + " -silent -local -section DEVICE_MANAGER_SETTINGS -hardwareid";
        }

        private TvsuLogger tvsuLogger = TvsuLogger.Instance;
        /// <summary>
        /// Separator used to split an argument string into the array the gather call takes.
        /// </summary>
        private char char_space = ' ';


        public EgatherExecutor()
        {

        }

        /// <summary>
        /// Creates the output folder if needed, runs the gather synchronously in this process, then
        /// checks only that fileOutput exists. A missing file becomes an EgatherRuntimeException;
        /// otherwise reading the file is left to the EgatherParser constructor.
        /// </summary>
        private EgatherParser ExecuteEgather(string fileOutput, string args)
        {
            if (!Directory.Exists(egatherPath))
            {
                Directory.CreateDirectory(egatherPath);
            }
            // Splitting on single spaces means a path or hardware id that contains a space is
            // broken into several arguments.
            Evritra.TELREVEX.IA.IA.IAMain.GatherMachineInfo(args.Split(char_space));

            if (!File.Exists(fileOutput))
            {
                throw new EgatherRuntimeException("Failed to execute TVIA program");
            }
            else
            {
                return new EgatherParser(fileOutput);
            }
        }

        public EgatherParser ExecuteEgatherComplete()
        {
            return ExecuteEgather(egatherPath + EGATHERFILECOMPLETE + ".XML", egatherCompleteArgs);
        }

        public EgatherParser ExecuteEgatherMinimal()
        {
            return ExecuteEgather(egatherPath + EGATHERFILEMIN + ".XML", egatherMinimalArgs);
        }

        public EgatherParser ExecuteEgatherAfterInstall()
        {
            return ExecuteEgather(egatherPath + EGATHERFILECOMPLETE + ".XML", egatherAfterInstallArgs);
        }

        public EgatherParser ExecuteEgatherAllHardwareId()
        {
            return ExecuteEgather(egatherPath + EGATHERFILEALLHARDWAREID + ".XML", egatherHardwareIdArgs(EGATHERFILEALLHARDWAREID));
        }

        public EgatherParser ExecuteEgatherOneHardwareId(string hardwareId)
        {
            // Example: id ABC gives the hardware-id arguments followed by a space and ABC, which
            // the split turns into one extra final argument.
            return ExecuteEgather(egatherPath + EGATHERFILEONEHARDWAREID + ".XML", string.Format("{0} {1}", egatherHardwareIdArgs(EGATHERFILEONEHARDWAREID), hardwareId));
        }


        public EgatherParser ExecuteEgatherFirmware()
        {
            return ExecuteEgather(egatherPath + EGATHERFILEFIRMWARE + ".XML", egatherFirmwareArgs);
        }
    }
}
