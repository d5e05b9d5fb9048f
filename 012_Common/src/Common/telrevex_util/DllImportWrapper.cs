using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.CertificateValidation;

namespace Common.telrevex_util
{
    /// <summary>
    /// The functions of the native helper telrevex_util.dll in the program's folder. The helper is loaded only
    /// when its signature is trusted; where it is absent or untrusted every function is null.
    /// </summary>
    public static class DllImportWrapper
    {
        private const string HELPER_DLL = "telrevex_util.dll";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate bool GetURLProxyDelegate(string url, string host, string pacFile, StringBuilder result);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ImpersonateDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate bool KillProcessDelegate(string processName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool IsAdministratorDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate int CreateChildProcessDelegate(string directory, string application, string commandLine, bool hide, ref int errorCode);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate bool UpdateDriverDelegate(string infPath);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate bool UpdateDriverForDeviceDelegate(string hardwareId, string infPath);

        /// <summary>
        /// A USB device as the helper describes it
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVINFO
        {
            public int idVendor;
            public int idProduct;
            public int bcdDevice;
            public string vendor;
            public string manufactuer;
            public string product;
            public string serialNum;
            public string deviceId;
            public string pnpDeviceID;
            public string dockIdentifier;
            public string macAddress;
            public string models;
        }

        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern bool GetURLProxy(string url, string host, string pacFile, StringBuilder result);
        [DllImport(HELPER_DLL)] private static extern bool StartImpersonateLoggedOnUser();
        [DllImport(HELPER_DLL)] private static extern bool StopImpersonateLoggedOnUser();
        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern bool KillProcess(string processName);
        [DllImport(HELPER_DLL)] private static extern bool IsCurrentLoggedUserAdministrator();
        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern int CreateChildProcess(string directory, string application, string commandLine, bool hide, ref int errorCode);
        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern bool updateDriverByDiAPI(string infPath);
        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern bool updateDriverForPlugAndPlayDevices(string hardwareId, string infPath);
        [DllImport(HELPER_DLL, CharSet = CharSet.Unicode)] private static extern bool updateDriverByCompatibleID(string hardwareId, string infPath);

        public static readonly GetURLProxyDelegate GetURLProxyFunc;
        public static readonly ImpersonateDelegate StartImpersonateLoggedOnUserFunc;
        public static readonly ImpersonateDelegate StopImpersonateLoggedOnUserFunc;
        public static readonly KillProcessDelegate KillProcessFunc;
        public static readonly IsAdministratorDelegate IsCurrentLoggedUserAdministratorFunc;
        public static readonly CreateChildProcessDelegate CreateChildProcessFunc;
        public static readonly UpdateDriverDelegate updateDriverByDiAPIFunc;
        public static readonly UpdateDriverForDeviceDelegate updateDriverForPlugAndPlayDevicesFunc;
        public static readonly UpdateDriverForDeviceDelegate updateDriverByCompatibleIDFunc;

        static DllImportWrapper()
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), HELPER_DLL);
            if (!File.Exists(path) || FileValidator.GetTrustStatus(path) != TrustStatus.Trusted)
            {
                return;
            }
            GetURLProxyFunc = RuntimeFullPathDllImport<GetURLProxyDelegate>.CreatePInvokeMethod(path, GetURLProxy);
            StartImpersonateLoggedOnUserFunc = RuntimeFullPathDllImport<ImpersonateDelegate>.CreatePInvokeMethod(path, StartImpersonateLoggedOnUser);
            StopImpersonateLoggedOnUserFunc = RuntimeFullPathDllImport<ImpersonateDelegate>.CreatePInvokeMethod(path, StopImpersonateLoggedOnUser);
            KillProcessFunc = RuntimeFullPathDllImport<KillProcessDelegate>.CreatePInvokeMethod(path, KillProcess);
            IsCurrentLoggedUserAdministratorFunc = RuntimeFullPathDllImport<IsAdministratorDelegate>.CreatePInvokeMethod(path, IsCurrentLoggedUserAdministrator);
            CreateChildProcessFunc = RuntimeFullPathDllImport<CreateChildProcessDelegate>.CreatePInvokeMethod(path, CreateChildProcess);
            updateDriverByDiAPIFunc = RuntimeFullPathDllImport<UpdateDriverDelegate>.CreatePInvokeMethod(path, updateDriverByDiAPI);
            updateDriverForPlugAndPlayDevicesFunc = RuntimeFullPathDllImport<UpdateDriverForDeviceDelegate>.CreatePInvokeMethod(path, updateDriverForPlugAndPlayDevices);
            updateDriverByCompatibleIDFunc = RuntimeFullPathDllImport<UpdateDriverForDeviceDelegate>.CreatePInvokeMethod(path, updateDriverByCompatibleID);
        }
    }
}
