/*
 * Builds a BiosCapabilities summary from firmware data read by BiosTool. The BIOS sync variable
 * supplies the overall support flag and three feature bits. A separate Logo DIY version read
 * decides LogoDIY. Any exception while building the summary is logged and yields null, which the
 * handler turns into defaults.
 */
using System;
using Evritra.Vantage.CoreAddin.PayloadTypes.BIOS;
using Evritra.VantageService.Utilities;
using static Evritra.Vantage.CoreAddin.ContractHandlers.BiosAssistant.BiosTool.NativeMethods;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.BiosAssistant
{
    internal static class BiosAssistantProcessor
    {

        public static BiosCapabilities GetCapability()
        {
            try
            {
                var support = BiosTool.GetBiosSyncInfo();
                // Each feature is one bit of FeatureFlags. For example, flags 0b101 make
                // SetupUtility and InterruptMenu true and SecureWipe false.
                return new BiosCapabilities
                {
                    BiosAssistant = support.IsSupport,
                    SecureWipe = (support.FeatureFlags & BiosFeatureFlags.SecureWipe) != 0,
                    SetupUtility = (support.FeatureFlags & BiosFeatureFlags.BiosSetupUtility) != 0,
                    InterruptMenu = (support.FeatureFlags & BiosFeatureFlags.StartupInterruptMenu) != 0,
                    LogoDIY = IsLogoDiySupported(),
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"GetSupportFunction failed. {e.Message}");
                return null;
            }
            
        }

        private static bool IsLogoDiySupported()
        {
            try
            {
                var version = BiosTool.GetLogoDiyVersion();
                // Logo DIY counts as supported only from version 2.3 upward, so 2.2 gives false
                // while 2.3 or 3.0 gives true. A read that fails or returns no version also ends
                // in false.
                return version >= new Version("2.3");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"CheckLogoDIYVersion() failed. {e.Message}");
                return false;
            }
        }
    }
}
