using System;
using System.IO;
using Tvsu.Beans;
using Tvsu.Engine;

namespace Tvsu.GenericPackageInstaller
{
    /// <summary>
    /// Installs a driver package of the INF type: the package's INF file is installed for the hardware id the
    /// detection matched. The driver installer answers 1 when the driver was installed.
    /// </summary>
    public class InfInstaller : GenericPackageInstaller
    {
        private const int DRIVER_INSTALLED = 1;

        public InfInstaller(Update update)
            : base(update)
        {
        }

        public override bool InstallUpdate(ref int iReturnCode)
        {
            bool success = false;
            try
            {
                InstallCommands ics = update.GetInstallCommands;
                string infFile = ics.InfFile;
                if (!FileExist(infFile))
                {
                    infFile = Path.Combine(update.LocalPath, infFile);
                }
                progress = 75;
                iReturnCode = WindowsServiceInstaller.ExecuteInf(update.LocalPath, infFile, update.HardwareId);
                success = iReturnCode == DRIVER_INSTALLED;
                logger.Logger.Log(Telrevex.Util.Log.Level.INFO, String.Format("INF {0} of update {1} installed: {2}", infFile, update.Id, iReturnCode));
            }
            catch (Exception e)
            {
                logger.Logger.Log(Telrevex.Util.Log.Level.WARN, String.Format("An error ocurred trying to install {0} update", update.Title), e);
            }
            finally
            {
                progress = 99;
            }
            return success;
        }
    }
}
