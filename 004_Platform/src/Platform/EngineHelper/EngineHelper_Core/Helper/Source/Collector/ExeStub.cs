using System;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.CertificateValidation;
using System.IO;

namespace Source.Collector
{
    public static class ExeStub
    {
        public static int StubExecute(string name, string path, string hardwareId = null)
        {
            int result = -1;

			if(ValidateEvritraSignature(name))
			{
            String d = path;
            if (hardwareId != null)
            {
                d = String.Format("{0} -hardwareid", path);
                if (hardwareId != String.Empty)
                {
                    d = String.Format("{0} -hardwareid {1}", path, hardwareId);
                }
            }
            using (ProcessLauncher processLauncher = new ProcessLauncher())
            {
                System.Diagnostics.Process process = processLauncher.LaunchProcess(name, d, false);
                process.WaitForExit();
                result = process.ExitCode;
            }
			}
			
            return result;
        }

		private static bool ValidateEvritraSignature(String file)
		{
			bool status = false;

			if (File.Exists(file))
			{
				TrustStatus trustStatus = FileValidator.GetTrustStatus(file);
				if (trustStatus == TrustStatus.SUCCESS) 
				{
					status = true;
				}
			}

			return status;
		}
    }
}
