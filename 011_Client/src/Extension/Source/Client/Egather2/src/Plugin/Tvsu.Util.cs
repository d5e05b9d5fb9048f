using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Tvsu.Util
{
    /// <summary>
    /// Each value is a separate bit, so options can be ORed together when passed to
    /// ActivateApplication.
    /// </summary>
    public enum ActivateOptions
    {
        None = 0x00000000,  // No flags set
        DesignMode = 0x00000001,  // The application is being activated for design mode, and thus will not be able to
                                  // to create an immersive window. Services should dummy up windows as appropriate.
        NoErrorUI = 0x00000002,  // Do not show an error dialog if the app fails to activate.                                
        NoSplashScreen = 0x00000004, // Do not show the splash screen when activating the app.
    }

    /// <summary>
    /// ComImport binds this class to the COM class with this GUID. Creating it with new goes
    /// through COM activation.
    /// </summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]  //Application Activation Manager
    class ApplicationActivationManager : IApplicationActivationManager
    {
        /// <summary>
        /// The bodies are supplied through COM at run time, so no managed implementation is written
        /// for these methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern IntPtr ActivateApplication([In] String appUserModelId,
            [In] String arguments,
            [In] ActivateOptions options,
            [Out] out UInt32 processId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern IntPtr ActivateForFile([In] String appUserModelId,
           [In, MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)] IShellItemArray itemArray,
           [In] String verb,
           [Out] out UInt32 processId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern IntPtr ActivateForProtocol([In] String appUserModelId,
            [In] IntPtr itemArray,
            [Out] out UInt32 processId);
    }

    /// <summary>
    /// Values come in bands. 0 means no error, -99 is server error, and there are groups starting
    /// at 1000 and 2000. Members without explicit values count on from the one before:
    /// Conmmunicating is 1001 and DisConnect is 2002.
    /// </summary>
    public enum SSOErrorType
    {
        SSO_ErrorType_NoErr = 0,
        SSO_ErrorType_InvalidParam,
        SSO_ErrorType_SignInFailed,
        SSO_ErrorType_InvalidAID,
        SSO_ErrorType_InvalidDidByServer,
        SSO_ErrorType_InvalidUAD,
        SSO_ErrorType_InvalidUD,
        SSO_ErrorType_InvalidUADType,
        SSO_ErrorType_TimeStampIncorrect,
        SSO_ErrorType_ServerError = -99,
        SSO_ErrorType_Unknown = 1000,
        SSO_ErrorType_Conmmunicating,
        SSO_ErrorTyoe_InvalidResponse,
        SSO_ErrorType_InvalidURL,
        SSO_ErrorType_InvalidDID,
        SSO_ErrorType_CannotAccessCredential,
        SSO_ErrorType_MTMORSerialNumber,
        SSO_ErrorType_NotSignedIn = 2000,
        SSO_ErrorType_UnknownCrashed,
        SSO_ErrorType_DisConnect,
    }


    /// <summary>
    /// Unknown is 0, so an uninitialized phase reads as Unknown.
    /// </summary>
    public enum UpdatePhase
    {
        Unknown = 0,
        CheckForUpdates,
        BeforeInstall,
        InstallUpdates,
        DetectInstallUpdate,
    }
    /// <summary>
    /// Later members are implicitly numbered 1 upward. Inserting one shifts every value after it.
    /// </summary>
    public enum UpdateSubPhase
    {
        Unknown = 0,
        ScanInitiated,
        SearchingForPackages,
        DownloadingPackagesDescriptionFiles,
        ParsingPackagesDescriptionFiles,
        RemovingDuplicatePackages,
        DownloadingPackagesExternalFiles,
        ProcessingPackages,
        ScanCompleted,
        IgnoreRebootDelayPackagesDueToUnpluggedPower,
        DownloadingInstaller,
        CallingInstaller,
        VerifyingInstallation
    };
}
