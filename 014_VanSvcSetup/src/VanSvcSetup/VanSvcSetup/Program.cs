/*
 * Installs the service from the program's base directory if it is not already installed, returning
 * exit code 1, or -1 when any exception is thrown.
 */
using System;
using EvritraVantageService.SetupUtil;

namespace LegionSpace.VanSvcSetup
{
    internal class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                bool installed = ServiceHelper.IsInstalled();
                if (!installed)
                {
                    ServiceHelper.Install(AppDomain.CurrentDomain.BaseDirectory);
                    installed = true;
                }
                // Reached only when no exception occurred, so this always yields 1.
                return (installed ? 1 : -1);
            }
            catch
            {
                return -1;
            }
        }

    }
}
