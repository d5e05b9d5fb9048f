using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.CertificateValidation;

namespace Source.Collector
{
    class NativeStub
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("proxywrapper.dll", EntryPoint = "Execute", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Execute(string name, string path);

        delegate int ExecuteDelegate(String name, string path);

        private static string GetAssemblyFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd ('\\') + "\\";
        }

        private static ExecuteDelegate ExecuteFunc
        {
            get
            {
                var path = GetAssemblyFolder() + "\\proxy.dll";
				if (ValidateDllEvritraSignature(path)) {
                	return Common.telrevex_util.RuntimeFullPathDllImport<ExecuteDelegate>.CreatePInvokeMethod(path, Execute);
				} else {
					return null;
				}
            }
        }

		private static bool ValidateDllEvritraSignature(String dllPath)
		{
			bool status = false;

			if (File.Exists(dllPath))
			{
				TrustStatus trustStatus = FileValidator.GetTrustStatus(dllPath);
				if (trustStatus == TrustStatus.SUCCESS) 
				{
					status = true;
				}
			}

			return status;
		}

		public static int StubExecute(string name, string path)
        {
            if (ExecuteFunc != null)
            {
                return ExecuteFunc.Invoke(name, path);
            }
            return -1;
        }
    }
}
