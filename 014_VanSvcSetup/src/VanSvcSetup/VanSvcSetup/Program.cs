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
                bool flag = ServiceHelper.IsInstalled();
                if (!flag)
                {
                    ServiceHelper.Install(AppDomain.CurrentDomain.BaseDirectory);
                    flag = true;
                }
                return (flag ? 1 : -1);
            }
            catch
            {
                return -1;
            }
        }

    }
}
